/* Writes a Windows Installer transform (.mst) that sets Property ProdName: transform OUT.mst NAME */
#include <string.h>
#include <gsf/gsf.h>

/* A table's stream: U+4840, then the name with two characters to each of 0x3800-0x47ff. */
static void stream(GsfOutfile *stg, const char *table, const guint8 *data, gsize size)
{
    static const char mime[] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz._";
    GString *name = g_string_new("\xe4\xa1\x80");
    for (const char *p = table; *p; p += p[1] ? 2 : 1) {
        guint c = strchr(mime, p[0]) - mime;
        g_string_append_unichar(name, p[1] ? 0x3800 + c + ((strchr(mime, p[1]) - mime) << 6) : 0x4800 + c);
    }
    GsfOutput *out = gsf_outfile_new_child(stg, name->str, FALSE);
    gsf_output_write(out, size, data);
    gsf_output_close(out);
    g_object_unref(out);
    g_string_free(name, TRUE);
}

int main(int argc, char **argv)
{
    static const char key[] = "ProdName";
    GsfOutput *sink = argc == 3 ? gsf_output_stdio_new(argv[1], NULL) : NULL;
    if (!sink)
        return 1;
    GsfOutfile *stg = gsf_outfile_msole_new(sink);
    gsize n = strlen(argv[2]);
    /* Codepage 0, then strings 1 and 2: length and reference count each. */
    guint8 pool[] = { 0, 0, 0, 0, sizeof key - 1, 0, 1, 0, n & 0xff, n >> 8, 1, 0 };
    /* A changed row: mask (bit 1, the Value column), the key ProdName, the new Value. */
    guint8 row[] = { 2, 0, 1, 0, 2, 0 };
    GString *data = g_string_new(key);
    g_string_append(data, argv[2]);

    stream(stg, "_StringPool", pool, sizeof pool);
    stream(stg, "_StringData", (guint8 *)data->str, data->len);
    stream(stg, "Property", row, sizeof row);
    gsf_output_close(GSF_OUTPUT(stg));
    g_object_unref(stg);
    g_object_unref(sink);
    g_string_free(data, TRUE);
    return 0;
}
