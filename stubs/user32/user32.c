/*
 * Stand-in for the Windows system menu calls of user32.dll (GetSystemMenu, AppendMenu), which
 * Mono's WinForms does not provide: it draws no system menu, so there is nothing to add an item
 * to. GetSystemMenu hands out a non-zero menu handle and AppendMenu accepts the item, so the
 * wizard dialog's constructor runs; the About item cannot be chosen under Mono.
 */

int GetSystemMenu(int hwnd, int bRevert)
{
    (void)hwnd;
    (void)bRevert;
    return 1;
}

int AppendMenu(int hMenu, int uFlags, int uIDNewItem, const char *lpNewItem)
{
    (void)uFlags;
    (void)uIDNewItem;
    (void)lpNewItem;
    return hMenu != 0;
}
