/*
 * Runs the wizard step where the user chooses which products to install, upgrade or remove, using
 * the WizardData passed in as DataContext as the one shared state. The constructor shows a clone
 * of the previous page's visual for the slide animation and fills the drive and group combo boxes.
 * Each Loaded event then shapes the product list for the current operation, groups it by Action
 * and resets the firmware rows' enabled state. The checkbox handlers copy each choice into the
 * Selected flags of WizardData's product dictionaries and tie firmware rows to their parent ICS
 * rows. Next gathers the choices, settles the LEGACYMS detector, asks about skipped upgrades and
 * navigates to ReadyToInstallPage, whose Return is passed up unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace Talrelor.Deployment
{
    public partial class SelectionPage : PageFunction<WizardResult>
    {
        #region -- data --
        // Indicates whether user has inverted the selection.
        public static bool IsInvertSelection = false;
        #endregion

        #region -- construction --
        //
        /// Initializes a new instance of the <see cref="Talrelor.Deployment.SelectionPage"/> class.
        /// </summary>
        /// <param name='wizardData'>
        /// Wizard data.
        /// </param>
        public SelectionPage(WizardData wizardData)
        {
            // InitializeComponent creates the named elements (bordervisual, LayoutRoot, the combo
            // boxes and labels), so it must run before any of them is touched below.
            this.InitializeComponent();
            // Every handler in this page reads wizard state through "DataContext as WizardData",
            // so DataContext has to be a WizardData; any other object turns those casts into null.
            this.DataContext = wizardData;
            // If cloning or starting the storyboard throws, the exception only goes to the console
            // and the rest of the constructor still runs, so the page is built without the
            // animation.
            try
            {
                // clone the source's content
                this.bordervisual.Child = Utilities.CloneFrameworkElement((this.DataContext as WizardData).LastSource);

                // The storyboard runs on LayoutRoot while bordervisual holds the clone of the
                // previous page's content made just above.
                Storyboard storyboard = (Storyboard)this.FindResource("slideLeftToRight");
                this.LayoutRoot.BeginStoryboard(storyboard);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            // The view exists to run view_Filter over DriveInfo.GetDrives(). Each drive the filter
            // accepts has its name appended to _fixedDrives, and that list is what the drive combo
            // box shows.
            CollectionViewSource view = new CollectionViewSource();
            view.Source = DriveInfo.GetDrives();
            view.Filter += new FilterEventHandler(view_Filter);

            // The combo box is bound to the _fixedDrives list object itself. It holds drive name
            // strings such as "C:\", so SelectedItem is a string in
            // comboBoxDrives_SelectionChanged and nextButton_Click.
            comboBoxApplication.ItemsSource = _fixedDrives;
            // List setup is done in the Loaded handler and not in the constructor, because Loaded
            // runs again each time the page comes back into view, for example after Back.
            this.Loaded += new RoutedEventHandler(SelectionPage_Loaded);
            // The filter label and combo box are made visible only when there are at least two
            // groups. With one group or none they keep the visibility the XAML gives them.
            this.comboBoxFilter.ItemsSource = wizardData.ICSGroups;
            if (wizardData.ICSGroups.Count > 1)
            {
                this.labelFilter.Visibility = Visibility.Visible;
                this.comboBoxFilter.Visibility = Visibility.Visible;
            }
            // The host's own navigation bar is hidden. The page moves through its own Back, Next
            // and Cancel buttons.
            this.ShowsNavigationUI = false;
        }

        /// <summary>
        /// view_Filter fills this list with one name per accepted fixed drive. The field is
        /// readonly, so the combo box binding set in the constructor keeps pointing at the same
        /// list.
        /// </summary>
        private readonly ArrayList _fixedDrives = new ArrayList();

        //
        /// SelectionPage page_Loaded event.
        /// </summary>
        /// <param name='sender'>
        /// Sender.
        /// </param>
        /// <param name='e'>
        /// E.
        /// </param>
        private void SelectionPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Back has brought this page in again: the handler added on Next has played its
            // animation, and Next adds it anew.
            if (this.NavigationService != null)
            {
                this.NavigationService.Navigating -= new NavigatingCancelEventHandler(NavigationService_Navigating);
            }

            // The description box is collapsed again on each load. ListViewItem_Selected fills
            // textBlockDesc when a row is chosen.
            this.groupBoxDescription.Visibility = Visibility.Collapsed;
            // In remove mode the page hides everything about install location and group filtering,
            // and it shows the installed products in listViewICS.
            if ((this.DataContext as WizardData).Operation == ACTION.Remove)
            {
                this.groupBoxInstallPath.Visibility = Visibility.Collapsed;
                this.groupBoxDiskInfo.Visibility = Visibility.Collapsed;
                this.comboBoxFilter.Visibility = Visibility.Collapsed;
                this.labelFilter.Visibility = Visibility.Collapsed;
                this.groupBoxInstall.Margin = new Thickness(10, 0, 0, 0);
                this.listViewICS.Visibility = Visibility.Visible;
                GridView gridView = this.listViewICS.View as GridView;
                //Remove installation column
                if (gridView.Columns.Count > 3)
                {
                    gridView.Columns.RemoveAt(3);
                    gridView.Columns[1].Width = 250;
                }
                
                // The installed products become the list's items. The sorting and grouping below
                // work on the default view of this collection.
                this.listViewICS.ItemsSource = (this.DataContext as WizardData).InstalledProductDataSource;
                try
                {
                    // The default view belongs to the collection, so it is the same view on every
                    // load. The sort is cleared before it is added, so reloads don't stack
                    // identical sort descriptions.
                    ICollectionView view = CollectionViewSource.GetDefaultView(this.listViewICS.ItemsSource);
                    view.SortDescriptions.Clear();
                    SortDescription sortdescription = new SortDescription("ICS", ListSortDirection.Ascending);
                    view.SortDescriptions.Add(sortdescription);
                    view.Refresh();

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
            else
            {
                // The drive recorded in WizardData is selected again, so coming back to the page
                // shows the drive chosen earlier.
                this.comboBoxApplication.SelectedItem = (this.DataContext as WizardData).ApplicationDrive;
                this.labelTitle.Content = (this.DataContext as WizardData).MediaLabel;
                // When there is nothing to install, upgrade or flash, the product list and its
                // group box are collapsed, leaving only the header and the drive controls.
                if ((this.DataContext as WizardData).ICSInstallableList.Count <= 0 
                    && (this.DataContext as WizardData).ICSUpgradableList.Count <= 0
                    && (this.DataContext as WizardData).FirmwareList.Count <=0)
                {
                    this.listViewICS.Visibility = Visibility.Collapsed;
                    this.groupBoxInstall.Visibility = Visibility.Collapsed;
                }

                // With no groups at all, the filter combo box is disabled. Group descriptions and
                // filtering then never take effect.
                if ((this.DataContext as WizardData).ICSGroups.Count < 1)
                {
                    this.comboBoxFilter.IsEnabled = false;
                }
            }
            // Group the data by action.
            try
            {
                // The Action grouping is applied to the default view of whatever ItemsSource the
                // list has now. Clearing first keeps repeated loads from adding a second,
                // identical grouping level. Any failure here is written to the console and the
                // load continues.
                PropertyGroupDescription groupDescription = new PropertyGroupDescription();
                groupDescription.PropertyName = "Action";
                ICollectionView view = CollectionViewSource.GetDefaultView(this.listViewICS.ItemsSource);
                view.GroupDescriptions.Clear();
                view.GroupDescriptions.Add(groupDescription);
                view.Refresh();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            //Version check enabled/disabled
            try
            {
                // Items are the rows the current view shows. Firmware rows with no installed
                // version are disabled and those with one are enabled. Between them the two passes
                // reset every visible firmware row on each load, whatever state the checkbox
                // handlers left.
                foreach (ProductInfo info in (from ProductInfo info2 in listViewICS.Items
                                              where info2.Group == "ICS Firmware" && String.IsNullOrEmpty(info2.InstalledVersion)
                                              select info2))
                {
                    info.IsEnabledEx = false;
                }
                foreach (ProductInfo info in (from ProductInfo info2 in listViewICS.Items
                                              where info2.Group == "ICS Firmware" && !String.IsNullOrEmpty(info2.InstalledVersion)
                                              select info2))
                {
                    info.IsEnabledEx = true;
                }
            }
            catch (Exception ex)
            {
                // Unlike the other blocks in this handler, a failure here goes to the error log
                // and not to the console.
                Logger.WriteToErrorLog(ex.Message);
            }
            
            // Next follows WizardData.IsNextEnabled. The checkbox handlers keep that flag current,
            // so the button's state survives a trip forward and back.
            this.buttonNext.IsEnabled = (this.DataContext as WizardData).IsNextEnabled;
            // Back is only ever disabled here. Nothing in this page enables it again once the
            // wizard data asks for it to be disabled.
            if ((this.DataContext as WizardData).IsBackButtonDisabled == true)
                this.buttonBack.IsEnabled = false;

            /// Nothing selected by default.
            this.listViewICS.SelectedIndex = -1;
        }
        
        /// <summary>
        /// nextButton_Click attaches this handler just before navigating away, and
        /// SelectionPage_Loaded detaches it. It therefore plays only for the transition that leaves
        /// this page.
        /// </summary>
        private void NavigationService_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                // Going back clones whatever WizardData.LastSource holds at that moment into
                // bordervisual and then plays slideRightToLeft. Any other navigation mode plays
                // Storyboard2. A failure in either case is written to the console and does not
                // stop the navigation.
                if (e.NavigationMode == NavigationMode.Back)
                {
                    // clone the source's content
                    this.bordervisual.Child = Utilities.CloneFrameworkElement((this.DataContext as WizardData).LastSource);
                    Storyboard storyboard = (Storyboard)this.FindResource("slideRightToLeft");
                    this.BeginStoryboard(storyboard);
                }
                else
                {
                    Storyboard storyboard = (Storyboard)this.FindResource("Storyboard2");
                    this.BeginStoryboard(storyboard);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        #endregion -- construction --

        #region -- events --

        /// <summary>
        /// SelectedItem is a drive name string from _fixedDrives. When nothing is selected, the
        /// cast gives null and that null is written to ApplicationDrive.
        /// </summary>
        private void comboBoxDrives_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            var selectedItem = combo.SelectedItem as string;
            (this.DataContext as WizardData).ApplicationDrive = selectedItem;
        }

        /// <summary>
        /// Next runs in a fixed order: record the visual for the next page, check that the
        /// conflicting application isn't running, settle the default mass spectrometer, copy the
        /// drive, confirm skipped upgrades, then navigate.
        /// </summary>
        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            // update the source object
            this.bordervisual.Child = null;
            (this.DataContext as WizardData).LastSource = this.LayoutRoot2;
            var remList = new ArrayList();
            var insList = new ArrayList();
            var upgList = new ArrayList();
            var  msList =  new ArrayList();
            //Check the selected products
            if ((this.DataContext as WizardData).Operation == ACTION.Remove)
            {
                foreach (Product dataEntry in (this.DataContext as WizardData).ICSRemovableList.Values)
                {
                    if (dataEntry.Selected)
                    {
                        remList.Add(dataEntry);
                    }
                }
            }
            else
            {
                foreach (Product dataEntry in (this.DataContext as WizardData).ICSInstallableList.Values)
                {
                    if (dataEntry.Selected)
                    {
                        insList.Add(dataEntry);
                    }
                }
                foreach (Product dataEntry in (this.DataContext as WizardData).ICSUpgradableList.Values)
                {
                    if (dataEntry.Selected)
                    {
                        upgList.Add(dataEntry);
                    }
                }
            }
            //Check for the mass spec if selected
            if ((this.DataContext as WizardData).Operation != ACTION.Remove)
            {
                // msList collects the selected install and upgrade products whose Manufacturer,
                // upper-cased, equals "LEGACYMS", so "LegacyMs" matches too. The null check comes
                // first, so ToUpper is never called on a null manufacturer.
                foreach (Product dataEntry in (this.DataContext as WizardData).ICSInstallableList.Values)
                {
                    if (!String.IsNullOrEmpty(dataEntry.Manufacturer) && dataEntry.Selected && dataEntry.Manufacturer.ToUpper() == "LEGACYMS")
                    {
                        msList.Add(dataEntry);
                    }
                }
                foreach (Product dataEntry in (this.DataContext as WizardData).ICSUpgradableList.Values)
                {
                    if (!String.IsNullOrEmpty(dataEntry.Manufacturer) && dataEntry.Selected && dataEntry.Manufacturer.ToUpper() == "LEGACYMS")
                    {
                        msList.Add(dataEntry);
                    }
                }
            }

            // This check comes after the lists are gathered but before any dialog or change to
            // WizardData, so returning here leaves the product dictionaries and DefaultMsDetector
            // as they were.
            if (Utilities.IsEmpowerRunning())
            {
                string message = Properties.Resources.EmpowerIsRunningEx;
                Logger.WriteToLog(message, true, false);
                MessageBox.Show(message, Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // With two or more selected detectors the user picks one in a dialog. With exactly
            // one, that product becomes DefaultMsDetector. With none, DefaultMsDetector keeps its
            // earlier value.
            if (msList.Count > 1)
            {
                MassSpectrometerSelectionWindow msSelection = new MassSpectrometerSelectionWindow(msList);
                // Only the detector choice is wanted here, so the dialog's connection options are
                // hidden.
                msSelection.stackPanelConnectionsOption.Visibility = Visibility.Collapsed;
                msSelection.ShowDialog();
                // A null SelectedProduct means the dialog closed without a choice. Both
                // dictionaries and DefaultMsDetector then stay unchanged.
                if (msSelection.SelectedProduct != null)
                {
                    if ((this.DataContext as WizardData).ICSInstallableList.ContainsKey(msSelection.SelectedProduct.ProductCode))
                    {
                        (this.DataContext as WizardData).DefaultMsDetector = msSelection.SelectedProduct.ProductCode;
                      
                        //Do not include the selectd ms in to new list to make sure it is always installed
                        (this.DataContext as WizardData).ICSInstallableList.Remove(msSelection.SelectedProduct.ProductCode);
                        // The new dictionary is filled with the remaining products first, and the
                        // chosen product is added last. The old dictionary is cleared before
                        // WizardData is pointed at the new one, so any other holder of the old
                        // reference sees it empty.
                        IDictionary<string, object> newList = new Dictionary<string, object>();
                        foreach (Product data in (this.DataContext as WizardData).ICSInstallableList.Values)
                        {
                            newList.Add(data.ProductCode, data);
                        }
                        newList.Add(msSelection.SelectedProduct.ProductCode, msSelection.SelectedProduct);
                        (this.DataContext as WizardData).ICSInstallableList.Clear();
                        (this.DataContext as WizardData).ICSInstallableList = newList;
                    }
                    // The same reordering is done for the upgrade list. If the code is a key in
                    // both dictionaries, both blocks run and set DefaultMsDetector to the same
                    // value.
                    if ((this.DataContext as WizardData).ICSUpgradableList.ContainsKey(msSelection.SelectedProduct.ProductCode))
                    {
                        (this.DataContext as WizardData).DefaultMsDetector = msSelection.SelectedProduct.ProductCode;
                        
                        (this.DataContext as WizardData).ICSUpgradableList.Remove(msSelection.SelectedProduct.ProductCode);
                        IDictionary<string, object> newList = new Dictionary<string, object>();
                        foreach (Product data in (this.DataContext as WizardData).ICSUpgradableList.Values)
                        {
                            newList.Add(data.ProductCode, data);
                        }
                        newList.Add(msSelection.SelectedProduct.ProductCode, msSelection.SelectedProduct);
                        (this.DataContext as WizardData).ICSUpgradableList.Clear();
                        (this.DataContext as WizardData).ICSUpgradableList = newList;
                    }
                }
            }
            else
            {
                // Exactly one selected detector is taken as the default without asking. The
                // as-cast guards against a non-Product entry in the ArrayList.
                if (msList.Count > 0)
                {
                    Product msProduct = msList[0] as Product;
                    if (msProduct != null)
                    {
                        (this.DataContext as WizardData).DefaultMsDetector = msProduct.ProductCode;
                    }
                }
            }

            // ApplicationDrive is overwritten only when a drive is selected, so an index of -1
            // keeps the value set earlier.
            if (comboBoxApplication.SelectedIndex != -1)
            {
                (this.DataContext as WizardData).ApplicationDrive = comboBoxApplication.SelectedItem as string;
            }

            // The name of each upgradable product the user left unchecked is appended with a
            // newline. A non-empty result means at least one upgrade is being skipped and must be
            // confirmed.
            if ((this.DataContext as WizardData).Operation != ACTION.Remove)
            {
                string prodnames = string.Empty;
                foreach (Product dataEntry in (this.DataContext as WizardData).ICSUpgradableList.Values)
                {
                    if (!dataEntry.Selected)
                    {
                        prodnames += dataEntry.ProductDisplayName + "\n";
                    }
                }
                if (!String.IsNullOrEmpty(prodnames))
                {
                    string message;
                    message = Properties.Resources.ChosenNotToUpgrade + "\n\n";
                    message += prodnames + "\n\n";
                    message += Properties.Resources.UnsupportedVersionInconsistency + "\n\n";
                    message += Properties.Resources.WishToProceed;
                    StatusWindow status = new StatusWindow();
                    status.Title = Properties.Resources.UnsupportedVersionInconsistencyTitle;
                    status.SizeToContent = SizeToContent.Height;
                    status.borderStatus.BorderThickness = new Thickness(0);
                    status.dockPanelButton.Visibility = Visibility.Visible;
                    status.image.Visibility = Visibility.Visible;

                    Icon icon = SystemIcons.Warning;
                    // The system warning icon's HICON is turned into a WPF BitmapSource for the
                    // status window. The empty Int32Rect takes the whole icon.
                    BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, new Int32Rect(), BitmapSizeOptions.FromEmptyOptions());
                    status.image.Source = bitmapSource;
                    status.textBlockStatus.Text = message;
                    status.ShowDialog();
                    // If the user declines, the method returns without navigating.
                    // bordervisual.Child stays null and LastSource stays LayoutRoot2, as set at
                    // the start of this handler.
                    if (!status.YesNo)
                    {
                        return;
                    }
                    else
                    {
                        message = Properties.Resources.UserContinue;
                        Logger.WriteToAllLogs(message);
                    }
                }
            }

            // The next page gets the same WizardData. Its Return is passed to wizardPage_Return,
            // so a finish or cancel there also ends this PageFunction with the same result.
            ReadyToInstallPage wizardPage = new ReadyToInstallPage(this.DataContext as WizardData);
            wizardPage.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);
            // Without a NavigationService nothing is navigated. The Navigating handler is attached
            // before Navigate, so it sees this very navigation and plays the forward storyboard.
            if (this.NavigationService != null)
            {
                this.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
                this.NavigationService.Navigate(wizardPage);
            }
        }

        /// <summary>
        /// LayoutRoot2 is recorded as LastSource before going back, so the previous page can clone
        /// this page's visual for its slide.
        /// </summary>
        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as WizardData).LastSource = this.LayoutRoot2;
            this.NavigationService.GoBack();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Answering No keeps the page open and sets IsCancel to false on the Cancel button, so
            // from then on Escape no longer activates it.
            MessageBoxResult result = MessageBox.Show(Properties.Resources.ExitSetupMessage,
                Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.No)
            {
                this.buttonCancel.IsCancel = false;
                return;
            }
            // Yes ends this PageFunction with Canceled, returning to whichever page or handler
            // started it.
            this.OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Canceled));
        }

        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            this.OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Finished));
        }

        /// <summary>
        /// The child page's ReturnEventArgs are passed on unchanged, so its Finished or Canceled
        /// result becomes this page's result.
        /// </summary>
        public void wizardPage_Return(Object sender, ReturnEventArgs<WizardResult> e)
        {
            this.OnReturn(e);
        }
        
        // Below filter is used to avoid any non physical drives like mapped drives , Cd rom drives etc.
        private void view_Filter(object sender, FilterEventArgs e)
        {
            // Only DriveType.Fixed drives are accepted, and each accepted drive's Name is appended
            // to _fixedDrives. The combo box shows those names. Rejected drives never reach the
            // list.
            if ((e.Item as DriveInfo).DriveType == DriveType.Fixed)
            {
                e.Accepted = true;
                DriveInfo drive = e.Item as DriveInfo;
                _fixedDrives.Add(drive.Name);
            }
            else
            {
                e.Accepted = false;
            }
        }
        #endregion -- events --

        #region -- methods --

        /// <summary>
        /// Invoked when the selection in the product list changes.
        /// Shows the description of the selected product.
        /// </summary>
        private void ListViewItem_Selected(object sender, RoutedEventArgs e)
        {
            // The product dictionary is chosen by the row's Action text: INSTALL, UPGRADE or
            // REMOVE, without regard to case. For example, Action "Upgrade" looks up
            // ICSUpgradableList[ProductCode], and that product's ProductName is the key into
            // ICSDescription.
            ProductInfo info = listViewICS.SelectedItem as ProductInfo;
            string productName = String.Empty;
            this.textBlockDesc.Text = String.Empty;
            // The header is reset to the product description title on each selection, because the
            // group fallback below may have changed it.
            this.groupBoxDescription.Header = Properties.Resources.ICSDescription;
            if (info != null)
            {
                // A missing product code makes a dictionary indexer throw. The empty catch then
                // leaves textBlockDesc empty, and the group fallback below can still fill it.
                try
                {
                    if (info.Action.ToUpper().Contains("INSTALL"))
                    {
                        productName = ((this.DataContext as WizardData).ICSInstallableList[info.ProductCode] as Product).ProductName;
                        if ((this.DataContext as WizardData).ICSDescription.ContainsKey(productName))
                        {
                            this.textBlockDesc.Text = (this.DataContext as WizardData).ICSDescription[productName];
                        }
                    }
                    if (info.Action.ToUpper().Contains("UPGRADE"))
                    {
                        productName = ((this.DataContext as WizardData).ICSUpgradableList[info.ProductCode] as Product).ProductName;
                        if ((this.DataContext as WizardData).ICSDescription.ContainsKey(productName))
                        {
                            this.textBlockDesc.Text = (this.DataContext as WizardData).ICSDescription[productName];
                        }
                    }
                    if (info.Action.ToUpper().Contains("REMOVE"))
                    {
                        productName = ((this.DataContext as WizardData).ICSRemovableList[info.ProductCode] as Product).ProductName;
                        if ((this.DataContext as WizardData).ICSDescription.ContainsKey(productName))
                        {
                            this.textBlockDesc.Text = (this.DataContext as WizardData).ICSDescription[productName];
                        }
                    }
                }
                catch (Exception)
                {
                }
                // If no product description was found, the description of the group chosen in the
                // filter combo box is shown, keyed by that group's value, under the group header.
                if (this.textBlockDesc.Text == String.Empty && this.comboBoxFilter.SelectedValue != null && (this.DataContext as WizardData).ICSDescription.ContainsKey((this.comboBoxFilter.SelectedValue).ToString()))
                {
                    this.groupBoxDescription.Header = Properties.Resources.ICSGroupDescription;
                    this.textBlockDesc.Text = (this.DataContext as WizardData).ICSDescription[(this.comboBoxFilter.SelectedValue).ToString()];
                }
            }
        }

        private void ListViewItem_Unselected(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only rows in the current view are changed. On Windows 7 or later on a 64-bit system,
        /// each row whose ICS contains "ZQ" or "EMD", in any case, is then unselected and disabled
        /// again.
        /// </summary>
        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (ProductInfo i in this.listViewICS.Items)
            {
                i.Select = true;

                //If 64-bit and greater than Win7, select all doesn't select/enable zq/emd
                if (Utilities.Win7OrGreater() && SystemInfo.Is64BitOperatingSystem)
                {
                    if (i.ICS.ToUpper().Contains("ZQ") || i.ICS.ToUpper().Contains("EMD"))
                    {
                        i.Select = false;
                        i.IsEnabledEx = false;
                    }
                }
            }
        }
        private void buttonInvert_Click(object sender, RoutedEventArgs e)
        {
            // checkBoxSelect_Unchecked reads this flag to re-enable matching firmware while the
            // invert runs. The flag is set back to false once the loop ends.
            IsInvertSelection = true;
            foreach (ProductInfo info in this.listViewICS.Items)
            {
                //Firmwares cannot be inverted
                if (info.Group != "ICS Firmware")
                    info.Select = (info.Select ? false : true);
                else
                {
                    // If firmware is selected individually, do not break that selection
                    var icsListed = false;
                    // A firmware row flips only if no non-firmware row in the view has an ICS
                    // equal to its display name. For example, firmware "X" is left alone when some
                    // ICS row has ICS "X", because it follows that row's checkbox.
                    foreach (ProductInfo info2 in this.listViewICS.Items)
                    {
                        if (info2.Group != "ICS Firmware" && info2.ICS == info.ProductDisplayName)
                        {
                            icsListed = true;
                        }
                    }
                    if (!icsListed)
                    {
                        info.Select = (info.Select ? false : true);
                    }
                }

                //If 64-bit and greater than Win7, select all doesn't select/enable zq/emd
                if (Utilities.Win7OrGreater() && SystemInfo.Is64BitOperatingSystem)
                {
                    // The same Windows 7 and 64-bit rule as in Select All runs after the flip, so
                    // ZQ and EMD rows end up unselected and disabled whatever the invert did.
                    if (info.ICS.ToUpper().Contains("ZQ") || info.ICS.ToUpper().Contains("EMD"))
                    {
                        info.Select = false;
                        info.IsEnabledEx = false;
                    }
                }
            }
            IsInvertSelection = false;
        }

        private void checkBoxSelect_Checked(object sender, RoutedEventArgs e)
        {
            // Normal Product entry selected....so select respective drivers and firmwares.
            String value = (sender as CheckBox).Tag.ToString();
            if ((this.DataContext as WizardData).ICSInstallableList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).ICSInstallableList[value] as Product).Selected = true;
            }
            if ((this.DataContext as WizardData).ICSUpgradableList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).ICSUpgradableList[value] as Product).Selected = true;
            }
            if ((this.DataContext as WizardData).ICSRemovableList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).ICSRemovableList[value] as Product).Selected = true;
            }
            if ((this.DataContext as WizardData).FirmwareList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).FirmwareList[value] as Product).Selected = true;
            }
            // Disable the firmware options or set default to latest firmware
            foreach (ProductInfo info1 in listViewICS.Items)
            {
                if (info1.Group != "ICS Firmware" && info1.ProductCode == value)
                {
                    foreach (ProductInfo info2 in listViewICS.Items)
                    {
                        if (info2.Group == "ICS Firmware" && info2.ProductDisplayName == info1.ICS)
                        {
                            info2.IsEnabledEx = false;
                            info2.Select = true;
                        }
                    }
                }
            }

            (this.DataContext as WizardData).IsNextEnabled = true;
            this.buttonNext.IsEnabled = true;
        }

        private void checkBoxSelect_Unchecked(object sender, RoutedEventArgs e)
        {
            // isFirmware records that the code belongs to FirmwareList. Unchecking a firmware row
            // must not release other firmware rows.
            bool isFirmware = false;

            String value = (sender as CheckBox).Tag.ToString();
            if ((this.DataContext as WizardData).ICSInstallableList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).ICSInstallableList[value] as Product).Selected = false;
            }
            if ((this.DataContext as WizardData).ICSUpgradableList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).ICSUpgradableList[value] as Product).Selected = false;
            }
            if ((this.DataContext as WizardData).ICSRemovableList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).ICSRemovableList[value] as Product).Selected = false;
            }
            if ((this.DataContext as WizardData).FirmwareList.ContainsKey(value))
            {
                ((this.DataContext as WizardData).FirmwareList[value] as Product).Selected = false;
                isFirmware = true;
            }

            if (!isFirmware)  // Not for uncheck of firmwares
            {
                // Go and match the corresponding firmware for this ICS and enable the firmware        
                foreach (ProductInfo info1 in listViewICS.Items)
                {
                    if (info1.ProductCode == value)
                    {
                        foreach (ProductInfo info2 in listViewICS.Items)
                        {
                            if (info2.Group == "ICS Firmware" && info2.ProductDisplayName == info1.ICS)
                            {
                                if (!String.IsNullOrEmpty(info2.InstalledVersion))
                                {
                                    Version currVersion = new Version(info2.Version);
                                    Version installedVersion = new Version(info2.InstalledVersion);
                                    //Check if the current version is an upgrade
                                    if (currVersion.CompareTo(installedVersion) > 0)
                                    {
                                        info2.IsEnabledEx = true;
                                        info2.Select = false;
                                    }
                                }
                                else
                                    info2.Select = false;
                            }
                        }
                    }
                }
            }

            // During an invert, the matching firmware rows are enabled whatever their versions.
            // Select state set by the checks above is left as is.
            if (IsInvertSelection)  // Invert check - enable the matching ICS firmwares
            {
                foreach (ProductInfo info1 in listViewICS.Items)
                {
                    if (info1.ProductCode == value)
                    {
                        foreach (ProductInfo info2 in listViewICS.Items)
                        {
                            if (info2.Group == "ICS Firmware" && info2.ProductDisplayName == info1.ICS)
                            {
                                info2.IsEnabledEx = true;
                            }
                        }
                    }
                }
            }

            // Next stays enabled only while something is still selected. Install mode checks the
            // installable, upgradable and firmware dictionaries in turn. Any other operation
            // checks only the removable one. Each loop stops at the first selected entry.
            bool isProductSelected = false;
            if ((this.DataContext as WizardData).Operation == ACTION.Install)
            {
                foreach (Product data in ((this.DataContext as WizardData)).ICSInstallableList.Values)
                {
                    if (data.Selected)
                    {
                        isProductSelected = true;
                        break;
                    }
                }
                if (!isProductSelected)
                {
                    foreach (Product data in ((this.DataContext as WizardData)).ICSUpgradableList.Values)
                    {
                        if (data.Selected)
                        {
                            isProductSelected = true;
                            break;
                        }
                    }
                }
                if (!isProductSelected)
                {
                    foreach (Product data in ((this.DataContext as WizardData)).FirmwareList.Values)
                    {
                        if (data.Selected)
                        {
                            isProductSelected = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (Product data in ((this.DataContext as WizardData)).ICSRemovableList.Values)
                {
                    if (data.Selected)
                    {
                        isProductSelected = true;
                        break;
                    }
                }
            }
            (this.DataContext as WizardData).IsNextEnabled = isProductSelected;
            this.buttonNext.IsEnabled = isProductSelected;
        }

        #endregion -- methods --

        private void comboBoxFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null SelectedValue does nothing. Otherwise the description and the row selection
            // are cleared before the filter changes.
            if ((sender as ComboBox).SelectedValue != null)
            {
                this.textBlockDesc.Text = string.Empty;
                this.listViewICS.SelectedIndex = -1; //Nothing selected by default.
                string filter = (sender as ComboBox).SelectedValue.ToString();
                // Filtering applies only to Install. In any other operation the combo box change
                // only clears the description and selection.
                if ((this.DataContext as WizardData).Operation == ACTION.Install)
                {
                    ICollectionView view = CollectionViewSource.GetDefaultView(this.listViewICS.ItemsSource);
                    if (view != null)
                    {
                        // Choosing the resource's no-filter entry shows every ProductInfo row
                        // whose Duplicate is false, across all groups.
                        if (filter == Properties.Resources.NoFilter)
                        {
                            view.Filter = delegate(object o)
                            {
                                var info = o as ProductInfo;
                                return (info != null) && (info.Duplicate == false);
                            };
                        }
                        else
                        {
                            (this.DataContext as WizardData).Filter = string.Format("Group ='{0}'", filter);

                            view.Filter = delegate(object o)
                            {
                                var info = o as ProductInfo;
                                if (info != null && info.Action == Properties.Resources.Deploy)
                                {
                                    return true;
                                }
                                return (info == null) || (info.Group == filter);
                            };

                            // When the chosen group has a description, it is shown at once under
                            // the group header, before any row is selected.
                            if ((this.DataContext as WizardData).ICSDescription.ContainsKey(filter))
                            {
                                this.groupBoxDescription.Header = Properties.Resources.ICSGroupDescription;
                                this.textBlockDesc.Text = (this.DataContext as WizardData).ICSDescription[filter].ToString(CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
            }
        }
    }
}
