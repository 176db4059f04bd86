#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Navigation;
using System.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Properties;

#endregion

namespace Talrelor.Deployment
{
    public partial class ReadyToInstallPage : PageFunction<WizardResult>
    {
        #region Global definitions

        public const uint MF_BYCOMMAND = 0x00000000;
        public const uint MF_GRAYED = 0x00000001;
        public const uint MF_ENABLED = 0x00000000;
        public const uint SC_CLOSE = 0xF060;
        public const int WM_SHOWWINDOW = 0x00000018;
        private const int WM_CLOSE = 0x0010;

        #endregion

        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        private delegate void UpdateProgressBarDelegate();

        private delegate void UpdateProgressListDelegate(object product, object enable, object task, object error);

        private delegate void UpdateProgressMaxDelegate(object max);

        private delegate void UpdateProgressMsgDelegate(object message);

        private delegate void UpdateWizardDataDelegate(object data);

        private delegate void EnableStopButtonDelegate(object enable);

        private delegate void EnableControlDelegate(object enable);

        private enum Task
        {
            Install,
            Upgrade,
            Remove,
            Deploy,
            DeployEx
        }

        private enum Progress
        {
            Current = 1,
            Success = 2,
            Failed = 3
        }

        private readonly ObservableCollection<ProductInfo> _productStatusDataSource = new ObservableCollection<ProductInfo>();

        private UpdateProgressBarDelegate updateProgressBarDelegate;

        private UpdateProgressMsgDelegate updateProgressMsgDelegate;

        private UpdateProgressMaxDelegate updateProgressMaxDelegate;

        private UpdateProgressListDelegate updateProgressListDelegate;

        private EnableStopButtonDelegate enableStopButtonDelegate;

        private UpdateWizardDataDelegate updateWizardDataDelegate;

        private EnableControlDelegate enableControlDelegate;

        private BackgroundWorker worker;

        private DispatcherTimer timer;

        private double progressMaxValue;

        private double actualWidthColumn01;

        private double actualWidthColumn02;

        private double actualWidthColumn03;

        private bool stopButtonPressed;

        private bool ciStopped = false;

        #region Constructor

        public ReadyToInstallPage(WizardData wizardData)
        {
            this.InitializeComponent();

            // A failed clone or animation is only written to the console; the page still loads.
            try
            {
                if (!wizardData.DmParams.Silent)
                {
                    bordervisual.Child = Utilities.CloneFrameworkElement(wizardData.LastSource);
                    Storyboard sb = (Storyboard)FindResource("slideLeftToRight");

                    if (LayoutRoot != null)
                    {
                        LayoutRoot.BeginStoryboard(sb);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            DataContext = wizardData;

            this.updateProgressBarDelegate = this.UpdateProgressBarProc;

            this.updateProgressMsgDelegate = this.UpdateProgressMsg;

            this.updateProgressMaxDelegate = this.UpdateProgressMax;

            this.updateProgressListDelegate = this.UpdateProgressList;

            this.enableStopButtonDelegate = this.EnableStopButton;

            this.updateWizardDataDelegate = this.UpdateWizardData;

            this.enableControlDelegate = this.EnableControl;

            buttonStop.IsEnabled = false;

            timer = new DispatcherTimer();

            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += this.dispatcherTimer_Tick;
            timer.Stop();

            this.Loaded += this.ReadyToInstallPage_Loaded;
        }

        /// <summary>
        /// On Back, a copy of the previous page slides in from the left. Any other navigation fades
        /// this page out.
        /// </summary>
        private void NavigationService_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Fires once, as this page is left; Loaded adds it again if the page is shown again.
            if (this.NavigationService != null)
            {
                this.NavigationService.Navigating -= new NavigatingCancelEventHandler(this.NavigationService_Navigating);
            }

            try
            {
                if (e.NavigationMode == NavigationMode.Back)
                {
                    bordervisual.Child = Utilities.CloneFrameworkElement(((WizardData)DataContext).LastSource);
                    Storyboard sb = (Storyboard)this.FindResource("slideRightToLeft");
                    this.BeginStoryboard(sb);
                }
                else
                {
                    Storyboard sb = (Storyboard)this.FindResource("Storyboard2");
                    this.BeginStoryboard(sb);
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp);
            }
        }

        private void ReadyToInstallPage_Loaded(object sender, RoutedEventArgs e)
        {
            GridView gView = this.listViewICSStatus.View as GridView;

            foreach (GridViewColumn column in gView.Columns)
            {
                // Assigning ActualWidth and then NaN makes each GridView column size itself to its
                // current content again.
                column.Width = column.ActualWidth;
                column.Width = double.NaN;
            }

            if (((WizardData)(DataContext)).Operation == ACTION.Remove)
            {
                this.textBlockReadyMsg.Text = Talrelor.Deployment.Properties.Resources.NextUninstallation;
            }
            else if (((WizardData)(DataContext)).Operation == ACTION.Repair)
            {
               this.textBlockReadyMsg.Text = Talrelor.Deployment.Properties.Resources.NextRepair;
            }
            else
            {
                this.labelLogoTitle.Content = ((WizardData)(DataContext)).MediaLabel;
            }

            if (((WizardData)(DataContext)).Operation != ACTION.Repair)
            {
                if (this.ProductStatusDataSource != null)
                {
                    this.ProductStatusDataSource.Clear();

                    bool install = false;
                    bool upgrade = false;

                    if (((WizardData)(DataContext)).Operation == ACTION.Install)
                    {
                        if (((WizardData)(DataContext)).ICSInstallableList != null)
                        {
                            foreach (Product product in ((WizardData)(DataContext)).ICSInstallableList.Values)
                            {
                                if (product.Selected)
                                {
                                    ProductInfo productInfo = new ProductInfo();
                                    productInfo.Group = "ICS";
                                    productInfo.Action = Talrelor.Deployment.Properties.Resources.Install;
                                    productInfo.ICS = product.ProductDisplayName;
                                    productInfo.ProductCode = product.ProductCode;
                                    productInfo.Version = product.ProductVersion;
                                    productInfo.InstalledVersion = product.ProductInstalledVersion;
                                    productInfo.Progress = 0;
                                    productInfo.Visible = true;

                                    this.ProductStatusDataSource.Add(productInfo);

                                    install = true;
                                }
                            }
                        }

                        if (((WizardData)(DataContext)).ICSUpgradableList != null)
                        {
                            foreach (Product product in ((WizardData)(DataContext)).ICSUpgradableList.Values)
                            {
                                if (product.Selected)
                                {
                                    ProductInfo productInfo = new ProductInfo();
                                    productInfo.Group = "ICS";
                                    productInfo.Action = Talrelor.Deployment.Properties.Resources.Upgrade;
                                    productInfo.ICS = product.ProductDisplayName;
                                    productInfo.ProductCode = product.ProductCode;
                                    productInfo.Version = product.ProductVersion;
                                    productInfo.InstalledVersion = product.ProductInstalledVersion;
                                    productInfo.Progress = 0;
                                    productInfo.Visible = true;

                                    this.ProductStatusDataSource.Add(productInfo);

                                    upgrade = true;
                                }
                            }
                        }

                        bool firm = false;

                        if (((WizardData)(DataContext)).FirmwareList != null)
                        {
                            foreach (Product product in ((WizardData)(DataContext)).FirmwareList.Values)
                            {
                                if (product.Selected)
                                {
                                    ProductInfo firmInfo = new ProductInfo();

                                    firmInfo.Group = "ICS";
                                    firmInfo.Action = Talrelor.Deployment.Properties.Resources.Deploy;
                                    firmInfo.ICS = Path.GetFileNameWithoutExtension(product.ShortName);
                                    firmInfo.ProductCode = product.ProductCode;
                                    firmInfo.Version = product.ProductVersion;
                                    firmInfo.InstalledVersion = product.ProductInstalledVersion;
                                    firmInfo.Progress = 0;

                                    // When the firmware list is hidden, firmware rows are added
                                    // collapsed and a single "ICS Firmware" summary row is added
                                    // below to stand for them.
                                    if (!((WizardData)(DataContext)).ShowFirmwareList)
                                    {
                                        firmInfo.Visible = false;
                                        firm = true;
                                    }
                                    else
                                    {
                                        firmInfo.Visible = true;
                                    }

                                    this.ProductStatusDataSource.Add(firmInfo);

                                    // Firmware also sets upgrade, so a firmware-only selection
                                    // shows the upgrade wording.
                                    upgrade = true;
                                }
                            }
                        }

                        if (firm)
                        {
                            ProductInfo firmGroup = new ProductInfo();
                            firmGroup.Group = string.Format(CultureInfo.CurrentCulture, "{0}", "ICS Firmware");
                            firmGroup.Action = Talrelor.Deployment.Properties.Resources.Deploy;
                            firmGroup.ICS = Talrelor.Deployment.Properties.Resources.Firmware;
                            firmGroup.Version = string.Empty;
                            firmGroup.ProductCode = Talrelor.Deployment.Properties.Resources.Firmware;
                            firmGroup.FileName = string.Empty;
                            // Group was just set to "ICS Firmware", so this is false.
                            firmGroup.IsEnabledEx = (firmGroup.Group != "ICS Firmware");
                            firmGroup.BackColorEx = "White";
                            firmGroup.Select = true;
                            firmGroup.Visible = true;

                            this.ProductStatusDataSource.Add(firmGroup);
                        }

                        if (install)
                        {
                            if (upgrade)
                            {
                                this.textBlockReadyMsg.Text = Talrelor.Deployment.Properties.Resources.NextInstallUpgrade;
                                this.buttonNext.Content = Talrelor.Deployment.Properties.Resources.Next;

                            }
                        }

                        if (!install)
                        {
                            if (upgrade)
                            {
                                this.textBlockReadyMsg.Text = Talrelor.Deployment.Properties.Resources.NextUpgrade;
                                this.buttonNext.Content = Talrelor.Deployment.Properties.Resources.Next;
                            }
                        }
                    }
                    else if (((WizardData)(DataContext)).ICSRemovableList != null)
                    {
                        foreach (Product product in ((WizardData)(DataContext)).ICSRemovableList.Values)
                        {
                            if (product.Selected)
                            {
                                ProductInfo productInfo = new ProductInfo();
                                productInfo.Group = "ICS";
                                productInfo.Action = Talrelor.Deployment.Properties.Resources.Remove;
                                productInfo.ICS = product.ProductDisplayName;
                                productInfo.ProductCode = product.ProductCode;
                                productInfo.Version = product.ProductVersion;
                                productInfo.InstalledVersion = product.ProductInstalledVersion;
                                productInfo.Progress = 0;
                                productInfo.Visible = true;

                                this.ProductStatusDataSource.Add(productInfo);
                            }
                        }
                    }

                    // The list is grouped by Action, so install, upgrade, remove and deploy rows
                    // appear under separate headers.
                    PropertyGroupDescription groupDescription = new PropertyGroupDescription();
                    groupDescription.PropertyName = "Action";
                    ICollectionView view = CollectionViewSource.GetDefaultView(this.listViewICSStatus.ItemsSource);
                    view.GroupDescriptions.Clear();
                    view.GroupDescriptions.Add(groupDescription);
                }

                this.listViewICSStatus.SelectedIndex = -1;
            }

            if (this.NavigationService != null)
            {
                this.NavigationService.Navigating += new NavigatingCancelEventHandler(this.NavigationService_Navigating);
            }
        }
        #endregion

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Runs every second while the worker is busy. After Stop is pressed, the button also
            // alternates grey and red as a visible pending-stop signal.
            progressBarStatus.Visibility = Visibility.Visible;
            progressBarStatus.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressBarDelegate);

            if (stopButtonPressed)
            {
                if (((SolidColorBrush)(buttonStop.Background)).Color == Colors.Gray)
                {
                    buttonStop.Background = new SolidColorBrush(Colors.Red);
                }
                else
                {
                    buttonStop.Background = new SolidColorBrush(Colors.Gray);
                }
            }
        }

        #region Button Events

        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            this.ExecuteSelection();
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)(DataContext)).LastSource = LayoutRoot2;

            NavigationService navigationService = this.NavigationService;

            if (navigationService != null)
            {
                navigationService.GoBack();
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult msgResult;

            msgResult = MessageBox.Show(Talrelor.Deployment.Properties.Resources.ExitSetupMessage
                                        , Talrelor.Deployment.Properties.Resources.AppName
                                        , MessageBoxButton.YesNo
                                        , MessageBoxImage.Question);

            if (msgResult == MessageBoxResult.No)
            {
                buttonCancel.IsCancel = false;

                return;
            }

            this.OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Canceled));
        }

        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            this.OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Finished));
        }

        public void wizardPage_Return(object sender, ReturnEventArgs<WizardResult> e)
        {
            this.OnReturn(e);
        }
        #endregion

        private void ExecuteSelection()
        {
            try
            {
                NavigationWindow window = Window.GetWindow(this) as NavigationWindow;
                WindowInteropHelper helper = new WindowInteropHelper(window);
                IntPtr windowHandle = helper.Handle;
                IntPtr hSysMenu = GetSystemMenu(windowHandle, false);

                //Disable the close button in caption bar
                if (hSysMenu != IntPtr.Zero)
                {
                    // While the worker runs, the caption Close is greyed and Back, Cancel and Next
                    // are disabled. Close is re-enabled in the completion handler.
                    EnableMenuItem(hSysMenu, SC_CLOSE, MF_GRAYED);
                }

                this.textBlockReadyMsg.FontSize = 12;
                this.textBlockReadyMsg.FontWeight = System.Windows.FontWeights.Bold;
                
                // The RequestClose value is written, then after a short pause the service is
                // stopped if present.
                RegistryUtil.RegSetValue("Software\\Talrelor\\Connections INSIGHT", "RequestClose", "true");
                Thread.Sleep(20);

                string icsv1ServiceName = "ConnectionsInsight";

                if (Utilities.FindService(icsv1ServiceName))
                {
                    // Records whether this page stopped the service, so the completion handler
                    // restarts it only in that case.
                    ciStopped = Utilities.StopService(icsv1ServiceName);
                }

                GridView gView = this.listViewICSStatus.View as GridView;
                // Column widths are captured before work starts. They are the base for the
                // resizing done as rows change state.
                actualWidthColumn01 = gView.Columns[1].ActualWidth;
                actualWidthColumn02 = gView.Columns[2].ActualWidth;
                actualWidthColumn03 = gView.Columns[3].ActualWidth;

                worker = new BackgroundWorker();

                if (((WizardData)(DataContext)).Operation == ACTION.Remove)
                {
                    worker.DoWork += new DoWorkEventHandler(this.worker_DoRemoveWork);
                }
                else if (((WizardData)(DataContext)).Operation == ACTION.Repair)
                {
                    worker.DoWork += new DoWorkEventHandler(this.worker_DoRepairWork);
                }
                else
                {
                    worker.DoWork += new DoWorkEventHandler(this.worker_DoInstallWork);
                }

                worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.worker_RunWorkerCompleted);

                this.ShowsNavigationUI = false;

                this.buttonBack.IsEnabled = false;

                this.buttonCancel.IsEnabled = false;

                this.buttonNext.IsEnabled = false;

                // The count is reset before the worker starts, because the worker and the
                // completion handler both read it.
                this.NumberOfFailures = 0;
                worker.RunWorkerAsync(DataContext as WizardData);
                this.groupBoxBody.Header = Talrelor.Deployment.Properties.Resources.Status;

                Mouse.OverrideCursor = Cursors.Wait;

                this.progressBarStatus.Visibility = Visibility.Visible;

                this.buttonStop.Visibility = Visibility.Visible;

                ShowStatusMsg();

                timer.Start();

                progressBarStatus.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressBarDelegate);

            }
            catch (Exception)
            {
            }
        }

        //*********************************************************************
        //
        // Remove workflow - this removes the selected ICS products
        //   1. Invoke the uninstall command of each selected product and
        //      monitor for return status.  Capture results and log to file.
        //   2. When no ICS product remains installed, remove the shortcuts,
        //      the infrastructure and the firmware.
        //
        //*********************************************************************
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void worker_DoRemoveWork(object sender, DoWorkEventArgs e)
        {
            WizardData removeInfo = e.Argument as WizardData;

            if (removeInfo == null)
            {
                return;
            }

            string version = string.Empty;

            if (Utilities.IsEmpowerInstalled(ref version))
            {
                InitializeResources.SetCulture();
            }

            Utilities.SetDmMode(false);

            double max = 0;
            string output = string.Empty;
            int icsRemovalCount = 0;

            double maxValue = 0;
            int exitCode = 0;
            bool bError = false;
            bool validationMismatch = true;

            Logger.WriteToAllLogs(string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t", Talrelor.Deployment.Properties.Resources.Remove), false);

            if (removeInfo.SetupTypeCustom)
            {
                Logger.WriteToAllLogs(string.Format(Talrelor.Deployment.Properties.Resources.LogSetupType, "\t", Talrelor.Deployment.Properties.Resources.SetupTypeCustom), false);
            }
            else
            {
                Logger.WriteToAllLogs(string.Format(Talrelor.Deployment.Properties.Resources.LogSetupType, "\t", Talrelor.Deployment.Properties.Resources.SetupTypeTypical), false);
            }

            bool interactive = !removeInfo.DmParams.Silent;

            try
            {
                if (removeInfo.ICSRemovableList != null && removeInfo.ICSRemovableList.Count > 0)
                {
                    foreach (Product product in removeInfo.ICSRemovableList.Values)
                    {
                        if (product.Selected)
                        {
                            icsRemovalCount++;
                        }
                    }

                    int selectedRemovalCount = icsRemovalCount;

                    if (icsRemovalCount > 0)
                    {
                        // Integer division: with 3 products each share is 33, so the bar tops out
                        // at 99 rather than 100. The guard above keeps the divisor nonzero.
                        maxValue = 100 / icsRemovalCount;
                    }

                    if (icsRemovalCount > 0)
                    {
                        if (interactive)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableControlDelegate, true);
                        }

                        CopyMasslyncRegKey(false);
                    }

                    if (icsRemovalCount > 1)
                    {
                        if (interactive)
                        {
                            // The Stop button is only enabled when more than one product is
                            // queued, because with a single item there is nothing left to skip.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableStopButtonDelegate, true);
                        }
                    }

                    DateTime currentTime = DateTime.Now;

                    string empowerFolder = "Empower_Checksum_Remove_" + currentTime.ToString("yyyy_MM_dd-hh_mm_ss_tt");

                    Utilities.BackupChecksumShell(empowerFolder, "Remove_Init");

                    if (Utilities.IsEmpower)
                    {
                        Utilities.RunEmpowerChecksum(empowerFolder, "remove");
                    }

                    foreach (Product product in removeInfo.ICSRemovableList.Values)
                    {
                        if (product.Selected)
                        {
                            max = maxValue;

                            if (interactive)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
                            }

                            if (interactive)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate, product.ProductCode, false, Task.Remove, false);
                            }

                            output = string.Format(Talrelor.Deployment.Properties.Resources.LogRemovingProduct, product.ProductDisplayName, product.ProductInstalledVersion);

                            if (interactive)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                            }

                            output = string.Format(Talrelor.Deployment.Properties.Resources.LogRemovingProduct, product.ProductDisplayName, product.ProductInstalledVersion);

                            Logger.WriteToLog(output, true, false);

                            icsRemovalCount--;

                            // Disabled before the last product starts, since a stop after it would
                            // have nothing to skip.
                            if (icsRemovalCount == 0)
                            {
                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableStopButtonDelegate, false);
                                }
                            }

                            Utilities.DeleteTransforms(product.ProductCode);

                            try
                            {
                                Utilities.RestoreChecksumShell(empowerFolder);

                                Utilities.BackupChecksumShell(empowerFolder, "Remove_" + product.ProductName);

                                string productName = (!string.IsNullOrEmpty(product.ProductName)) ? product.ProductName : "Instrument_Driver";

                                string rLog = Utilities.MsiLogFile(productName, "R");

                                // If the argument template contains the WLOG_FILE token, it is
                                // replaced by the log path. Otherwise the template is formatted
                                // with {0} = product code and {1} = log path.
                                string arguments = (product.Args.ToLower().Contains("wlog_file"))
                                                       ? Regex.Replace(product.Args, "WLOG_FILE", m => rLog, RegexOptions.IgnoreCase)
                                                       : string.Format(product.Args, product.ProductCode, rLog);

                                exitCode = ProcessUtil.CreateProcess(product.UninstallCommand, arguments);
                            }
                            catch (Exception exp)
                            {
                                Console.WriteLine(exp);
                                output = string.Format(Talrelor.Deployment.Properties.Resources.UnknownErrorRemove, product.ProductDisplayName);

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                Logger.WriteToAllLogs(output);

                                bError = true;

                                exitCode = -1;
                            }

                            // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                            if (exitCode != 0 && exitCode != 3010)
                            {
                                string msg;
                                Utilities.GetSetupExitCodeAndMessage(product.ProductName, out msg);

                                output = "";

                                output = string.Format(Talrelor.Deployment.Properties.Resources.RemovalOperationFailed, product.ProductDisplayName);

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                Logger.WriteToAllLogs(output);

                                msg = !string.IsNullOrEmpty(msg)
                                        ? msg
                                        : string.Format("{0} {1}", Talrelor.Deployment.Properties.Resources.LogFailed, string.Format(Talrelor.Deployment.Properties.Resources.ErrorCode, exitCode));

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, msg);
                                }

                                Logger.WriteToAllLogs(msg);

                                output = output + Environment.NewLine + msg;
                                bError = true;
                                NumberOfFailures = NumberOfFailures + 1;

                                if (interactive)
                                {
                                    MessageBox.Show(output, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.OK);
                                }

                                output = string.Empty;
                                Utilities.SetSetupExitCodeAndMessage(product.ProductName, string.Empty);

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                                }
                            }
                            else
                            {
                                removeInfo.Restart = true;
                                validationMismatch = true;

                                Utilities.RemoveFirmware(product.ProductName);

                                output = string.Format(Talrelor.Deployment.Properties.Resources.RemovalSuccess, product.ProductDisplayName);
                            }

                            if (!bError)
                            {
                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                Logger.WriteToLog(output, true, false);
                            }

                            if (!bError)
                            {
                                Logger.WriteToLog(string.Empty, false);
                            }

                            if (interactive)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate, product.ProductCode, true, Task.Remove, bError);
                            }

                            bError = false;

                            if (interactive)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                            }

                            if (product.ProductCode == "{18795076-4561-4C7A-B474-03A78BF7F0FF}")
                            {
                                exitCode = RemoveAgilentLCDriverPackages(removeInfo);
                            }

                            if (stopButtonPressed)
                            {
                                output = string.Format(Talrelor.Deployment.Properties.Resources.ActionStopped, Talrelor.Deployment.Properties.Resources.Remove);

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                Logger.WriteToAllLogs(output, true);

                                if (interactive)
                                {
                                    MessageBox.Show(output, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Stop);
                                }

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                                }

                                // A stop request ends the remove workflow here, after the current
                                // product finishes. The remaining products and all post-removal
                                // steps (registry restore, shortcut, infrastructure and firmware
                                // cleanup) are skipped.
                                return;
                            }
                        }
                    }

                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateWizardDataDelegate, removeInfo);

                    if (selectedRemovalCount > 0)
                    {
                        CopyMasslyncRegKey(true);
                    }

                    // Installed products are counted again after the removals. Zero triggers
                    // removal of shortcuts, infrastructure, firmware and the common Start menu
                    // folders; otherwise the companion setup runs again.
                    int icsCount = InstallerList.GetInstalledProducts().Values.Count;

                    if (icsCount < 1)
                    {
                        RemoveShortcut();
                    }

                    if (icsCount < 1)
                    {
                        if (removeInfo.InfrastructureList != null)
                        {
                            RemoveInfrastructureAll(removeInfo, removeInfo.DmParams.Silent, empowerFolder);
                        }
                    }

                    if (interactive)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                    }

                    if (icsCount > 0)
                    {
                        if (validationMismatch)
                        {
                            ExecuteCompanion(removeInfo, removeInfo.DmParams.Silent, empowerFolder);
                        }
                    }

                    if (icsCount <= 0)
                    {
                        Utilities.RemoveAllFirmware();
                    }

                    if (interactive)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, Talrelor.Deployment.Properties.Resources.CompletingConfiguration);
                    }

                    Cleanup(icsCount);

                    if (Utilities.IsEmpower)
                    {
                        Utilities.RunEmpowerChecksum(empowerFolder, "remove_end");
                    }
                }
                else
                {
                    Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.SilentModeNoICSToRemove, true);
                    return;
                }
                
            }
            catch (Exception exp)
            {
                // Counted as a failure; the registry key copy is put back and the cleanup runs,
                // as after a failed product.
                Logger.WriteToErrorLog(exp.Message);
                NumberOfFailures = NumberOfFailures + 1;
                CopyMasslyncRegKey(true);
                Cleanup(InstallerList.GetInstalledProducts().Values.Count);
            }

            if (NumberOfFailures > 0)
            {
                output = Talrelor.Deployment.Properties.Resources.LogCompletedWithError;
            }
            else
            {
                output = Talrelor.Deployment.Properties.Resources.LogCompletedRemoval;
            }

            if (interactive)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
            }

            Logger.WriteToLog(output, true, false);
            Logger.WriteToLog("");
        }

        public int RemoveAgilentLCDriverPackages(WizardData removeInfo)
        {
            string output;
            int exitCode = -1;

            // Runs only for the product code checked by the caller. Each package is skipped when
            // it has no uninstall command, and the method returns the exit code of the last
            // package run, or -1 if none ran.
            if (!string.IsNullOrEmpty(removeInfo.AgilentLCDriverInstallPackage.UninstallCommand))
            {
                output = string.Format(Talrelor.Deployment.Properties.Resources.RemovingProduct, Talrelor.Deployment.Properties.Resources.AgilentICF);

                if (!removeInfo.DmParams.Silent)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                }

                Logger.WriteToLog(output, true, false);

                try
                {
                    string ilog = Utilities.MsiLogFile("AgilentLC-LCD", "R");

                    string arguments = string.Format(removeInfo.AgilentLCDriverInstallPackage.UninstallArgs,
                                                     removeInfo.AgilentLCDriverInstallPackage.ProductCode,
                                                     ilog);
                    exitCode = ProcessUtil.CreateProcess(removeInfo.AgilentLCDriverInstallPackage.UninstallCommand, arguments);
                }
                catch (Exception exp)
                {
                    Console.WriteLine(exp);
                    output = string.Format(Talrelor.Deployment.Properties.Resources.UnknownError, removeInfo.AgilentLCDriverInstallPackage.ProductDisplayName);

                    Logger.WriteToAllLogs(output);
                }

                if (exitCode == 0)
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedUninstallingProduct, Talrelor.Deployment.Properties.Resources.AgilentICF);

                    if (!removeInfo.DmParams.Silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                    }

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }
                else
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.ErrorInRemoving, Talrelor.Deployment.Properties.Resources.AgilentICF, exitCode);

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }

                Logger.WriteToLog(string.Empty, false);
            }

            if (!string.IsNullOrEmpty(removeInfo.AgilentICFInstallPackage.UninstallCommand))
            {
                output = string.Format(Talrelor.Deployment.Properties.Resources.RemovingProduct, Talrelor.Deployment.Properties.Resources.AgilentICFDriverPackage);

                if (!removeInfo.DmParams.Silent)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                }

                Logger.WriteToLog(output, true, false);

                try
                {
                    string ilog = Utilities.MsiLogFile("AgilentLC-ICF", "R");

                    string arguments = string.Format(removeInfo.AgilentICFInstallPackage.UninstallArgs,
                                                     removeInfo.AgilentICFInstallPackage.ProductCode,
                                                     ilog);
                    exitCode = ProcessUtil.CreateProcess(removeInfo.AgilentICFInstallPackage.UninstallCommand, arguments);
                }
                catch (Exception exp)
                {
                    Console.WriteLine(exp);
                    output = string.Format(Talrelor.Deployment.Properties.Resources.UnknownError, removeInfo.AgilentICFInstallPackage.ProductDisplayName);

                    Logger.WriteToAllLogs(output);
                }

                if (exitCode == 0)
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedUninstallingProduct, Talrelor.Deployment.Properties.Resources.AgilentICFDriverPackage);

                    if (!removeInfo.DmParams.Silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                    }

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }
                else
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.ErrorInRemoving, Talrelor.Deployment.Properties.Resources.AgilentICF, exitCode);

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }

                Logger.WriteToLog(string.Empty, false);
            }

            return exitCode;
        }

        public static void RemoveShortcut()
        {
            string shortcutFile = Talrelor.Deployment.Properties.Resources.RemoveTalrelorICS;

            // The shortcut is looked for under "Empower" when Empower is installed, otherwise
            // under "Talrelor Instruments". The all-users and current-user Start menus are both
            // checked.
            string empowerFolder = "Empower";

            string version = string.Empty;

            if (!Utilities.IsEmpowerInstalled(ref version))
            {
                empowerFolder = "Talrelor Instruments";
            }

            /// Remove icon from the
            /// "C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Empower" folder   
            string directory = Utilities.GetSpecialFolderPath((int)(Environment.SpecialFolder.CommonPrograms));
            string programsMenuEmpowerFolder = Path.Combine(directory, empowerFolder);
            string lnk = Path.Combine(programsMenuEmpowerFolder, string.Format("{0}.lnk", shortcutFile));
            if (File.Exists(lnk))
            {
                File.Delete(lnk);
            }

            /// Remove icon from the
            /// C:\Users\Administrator\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Empower" folder
            string currentUserProgramsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            programsMenuEmpowerFolder = Path.Combine(currentUserProgramsFolder, empowerFolder);
            lnk = Path.Combine(programsMenuEmpowerFolder, string.Format("{0}.lnk", shortcutFile));
            if (File.Exists(lnk))
            {
                File.Delete(lnk);
            }
        }

        public void RemoveInfrastructure(WizardData removeInfo, bool silent)
        {
            if (!string.IsNullOrEmpty(removeInfo.Infrastructure.UninstallCommand) &&
                !string.IsNullOrEmpty(removeInfo.Infrastructure.ProductInstalledVersion))
            {
                string output = string.Format(Talrelor.Deployment.Properties.Resources.RemovingICSInfrastructure, removeInfo.Infrastructure.ProductInstalledVersion);

                if (!silent)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                }

                Logger.WriteToLog(output, true, false);

                string ilog = Utilities.MsiLogFile("INFRA", "R");

                string arguments = string.Format(removeInfo.Infrastructure.UninstallArgs,
                                                 removeInfo.Infrastructure.ProductCode,
                                                 ilog);

                ProcessUtil.CreateProcess(removeInfo.Infrastructure.UninstallCommand, arguments);

                output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedRemovingICSInfrastructure, removeInfo.Infrastructure.ProductInstalledVersion);

                if (!silent)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal
                        , this.updateProgressMsgDelegate
                        , output);
                }

                Logger.WriteToLog(output, true, false);
                Logger.WriteToLog(string.Empty, false);
            }
        }

        public void RemoveInfrastructureAll(WizardData removeInfo, bool silent, string folder)
        {
            string output;

            // Numbers the checksum backups per infrastructure removal, as Remove_Infra_1,
            // Remove_Infra_2 and so on.
            int transactionId = 1;

            foreach (Product product in removeInfo.InfrastructureList.Values)
            {
                // Only infrastructure entries that are installed and have an uninstall command are
                // removed.
                if (!string.IsNullOrEmpty(product.UninstallCommand) && !string.IsNullOrEmpty(product.ProductInstalledVersion))
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.RemovingICSInfrastructure, product.ProductInstalledVersion);

                    if (!silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                    }

                    Logger.WriteToLog(output, true, false);

                    Utilities.DeleteTransforms(product.ProductCode);

                    Utilities.RestoreChecksumShell(folder);

                    Utilities.BackupChecksumShell(folder, string.Format("Remove_Infra_{0}", transactionId));

                    transactionId++;

                    string ilog = Utilities.MsiLogFile("INFRA", "R");

                    string arguments = string.Format(product.UninstallArgs, product.ProductCode, ilog);

                    int exitCode = ProcessUtil.CreateProcess(product.UninstallCommand, arguments);

                    // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                    if (exitCode != 0 && exitCode != 3010)
                    {
                        output = string.Empty;

                        output = string.Format(Talrelor.Deployment.Properties.Resources.RemovalFailedErrorCode, Talrelor.Deployment.Properties.Resources.ICSInfrastructure, exitCode);

                        Logger.WriteToAllLogs(output);

                        if (!silent)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                            MessageBox.Show(output, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.OK);
                        }

                        output = string.Empty;
                    }
                    else
                    {
                        output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedRemovingICSInfrastructure, product.ProductInstalledVersion);

                        if (!silent)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                        }

                        Logger.WriteToLog(output, true, false);
                    }

                    Logger.WriteToLog(string.Empty, false);

                    if (!silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                    }
                }
            }
        }

        public static void Cleanup(int installedICSCount)
        {
            // The log file is closed while the external helper runs and reopened right after. Any
            // log write in between would be lost.
            Logger.CloseLogFileEx();
            string subKey;
            //Run Repair to complete ICS.exe final removal tasks - including Common folders
            try
            {
                subKey = "SOFTWARE\\Talrelor\\DM";

                string path = RegistryUtil.RegGetValue(subKey, "HelperPath");

                string setupHelperPath = Path.Combine(path, "SetupHelper.exe");

                // The third argument, true, is passed to this call only, unlike the per-product
                // installs.
                ProcessUtil.CreateProcess(setupHelperPath, "-REPAIR -SKIP -CHECKSUM", true);
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }

            Logger.OpenLogFileEx();

            subKey = "SYSTEM\\\\CurrentControlSet\\\\Services\\\\TalrelorService";

            string valueName = "DependOnService";

            string serviceName = "TalrelorICSCompanionSvc";

            RegistryUtil.RegDbRemoveValueFromMultiString(subKey, valueName, serviceName);

            if (installedICSCount <= 0)
            {
                string common = "Talrelor Instruments";

                //Now check and remove the common start menu programs folder

                string rootPath = Utilities.GetSpecialFolderPath((int)(Environment.SpecialFolder.CommonPrograms));

                string path = Path.Combine(rootPath, common);

                if (Directory.Exists(path))
                {
                    DirectoryUtil.DeleteDirectory(path);
                }

                //Now check and remove the current user's start menu programs folder
                path = Utilities.GetSpecialFolderPath((int)(Environment.SpecialFolder.Programs));

                path = Path.Combine(path, common);

                if (Directory.Exists(path))
                {
                    DirectoryUtil.DeleteDirectory(path);
                }
            }
        }

        /// <summary>
        /// With copyBack false, the Velrevel key is copied to VelrevelCopy before removals start.
        /// With copyBack true, it is restored only if the key went missing and an MSDetector value
        /// exists. Every branch that finds VelrevelCopy deletes it afterwards.
        /// </summary>
        public static void CopyMasslyncRegKey(bool copyBack)
        {
            //If we have not backed up and there is a Velrevel folder
            if (!copyBack)
            {
                if (RegistryUtil.RegKeyExist("SOFTWARE\\Velrevel"))
                {
                    // Uses reg.exe COPY with /S for subkeys and /F to overwrite without prompting.
                    string arguments = string.Format("COPY HKLM\\{0} HKLM\\{1} /S /F"
                                                     , "SOFTWARE\\Velrevel", "SOFTWARE\\VelrevelCopy");
                    ProcessUtil.CreateProcessEx("REG", arguments, true);
                    return;
                }
            }
            else
            {
                //If the Velrevel key is missing then
                //put it back from the copy if the MS detector is installed
                if (!RegistryUtil.RegKeyExist("SOFTWARE\\Velrevel"))
                {
                    string msdet = RegistryUtil.RegGetValue("SOFTWARE\\Talrelor\\Instruments", "MSDetector");

                    //MS detector is installed
                    if (!string.IsNullOrEmpty(msdet))
                    {
                        //Restore from the copy
                        string arguments = string.Format("COPY HKLM\\{0} HKLM\\{1} /S /F"
                                                         , "SOFTWARE\\VelrevelCopy", "SOFTWARE\\Velrevel");

                        ProcessUtil.CreateProcessEx("REG", arguments, true);


                        RegistryUtil.RegDeleteSubKeyTree("HKLM", "SOFTWARE\\VelrevelCopy");

                        return;
                    }
                    
                    //Remove the copied back if we do not need it
                    if (RegistryUtil.RegKeyExist("SOFTWARE\\VelrevelCopy"))
                    {
                        RegistryUtil.RegDeleteSubKeyTree("HKLM", "SOFTWARE\\VelrevelCopy");
                        return;
                    }
                }
                //Remove the copied back - because we have not removed it otherwise
                else if (RegistryUtil.RegKeyExist("SOFTWARE\\VelrevelCopy"))
                {
                    RegistryUtil.RegDeleteSubKeyTree("HKLM", "SOFTWARE\\VelrevelCopy");
                    return;
                }
            }
        }
        //*********************************************************************
        //
        // RunWorkerCompleted Event Handler - this include the BackgroundWorker
        // report the success or failure of the underlying method, as a separate
        // thread.
        //
        //*********************************************************************
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            timer.Stop();

            try
            {
                NavigationWindow window = Window.GetWindow(this) as NavigationWindow;
                WindowInteropHelper helper = new WindowInteropHelper(window);
                IntPtr windowHandle = helper.Handle;
                IntPtr hSysMenu = GetSystemMenu(windowHandle, false);

                //Enable the close button in caption bar
                if (hSysMenu != IntPtr.Zero)
                {
                    EnableMenuItem(hSysMenu, SC_CLOSE, MF_ENABLED);
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp);
            }
            ((WizardData)(DataContext)).RunAutoLoader = RunAutoLoader;
            ((WizardData)(DataContext)).LaunchAutoLoader = RunAutoLoader;
            
            // Restarts the service only if this page stopped it.
            if (ciStopped)
            {
                Utilities.StartService("ConnectionsInsight");
            }

            string productName = ((WizardData)(DataContext)).ProductName;

            this.progressBarStatus.Visibility = Visibility.Collapsed;
            this.buttonStop.Visibility = Visibility.Collapsed;
            this.BorderProgress.Visibility = Visibility.Collapsed;
            string status = string.Empty;

            if (NumberOfFailures > 0)
            {
                if (((WizardData)(DataContext)).Operation == ACTION.Repair)
                {
                    status = Talrelor.Deployment.Properties.Resources.CompletedFailedRepair;

                }
                else if (NumberOfFailures > 1)
                {
                    status = Talrelor.Deployment.Properties.Resources.CompletedWithErrors;

                }
                else
                {
                    status = Talrelor.Deployment.Properties.Resources.CompletedWithError;

                }
                this.textBlockReadyMsg.FontWeight = FontWeights.Bold;
                this.textBlockReadyMsg.FontSize = 14;
                this.textBlockReadyMsg.Foreground = new SolidColorBrush(Colors.Red);
            }
            else
            {
                if (((WizardData)(DataContext)).Operation == ACTION.Install)
                {
                    status = Talrelor.Deployment.Properties.Resources.CompletedSuccessInstallation;

                }
                else if (((WizardData)(DataContext)).Operation == ACTION.Repair)
                {
                    status = Talrelor.Deployment.Properties.Resources.CompletedSuccessRepair;

                }
                else if (((WizardData)(DataContext)).Operation == ACTION.Remove)
                {
                    status = Talrelor.Deployment.Properties.Resources.CompletedSuccessRemoval;
                }
                else
                {
                    status = Talrelor.Deployment.Properties.Resources.Completed;
                }

                this.textBlockReadyMsg.FontWeight = FontWeights.Bold;
                this.textBlockReadyMsg.FontSize = 14;
                this.textBlockReadyMsg.Foreground = new SolidColorBrush(Colors.Green);

            }

            this.textBlockReadyMsg.Text = status;

            buttonNext.Name = "buttonFinish";
            buttonNext.Content = Talrelor.Deployment.Properties.Resources.Finish;
            // The old handler is removed before the Finish handler is attached, so a click returns
            // Finished instead of starting the work again.
            buttonNext.Click -= this.nextButton_Click;
            buttonNext.Click += this.finishButton_Click;
            buttonNext.IsEnabled = true;
            textBlockStatus.Visibility = Visibility.Hidden;

            Mouse.OverrideCursor = Cursors.Arrow;

            Utilities.SetDmMode(true);
        }
                
        //*********************************************************************
        //
        // Install/Upgrade workflow - this method installs or upgrades the
        // selected ICS products and deploys the selected firmware.
        //   1. Install or upgrade the required ICS infrastructure.
        //   2. Invoke the installation command of each selected product and
        //      monitor for return status.  Capture results and log to file.
        //
        //*********************************************************************
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void worker_DoInstallWork(object sender, DoWorkEventArgs e)
        {
            WizardData installInfo = e.Argument as WizardData;

            if (installInfo == null)
            {
                return;
            }

            Utilities.SetDmMode(false);

            bool isEmpower = Utilities.IsEmpower;
            string version = string.Empty;
            if (Utilities.IsEmpowerInstalled(ref version))
            {
                InitializeResources.SetCulture();
            }

            string installEmpowerLogMessage = string.Empty;
            string output = string.Empty;
            int appCount = 0;
            double max = 0;
            double maxValue = 0;

            int exitCode = 0;

            int appSubCount = 0;
            int firmCount = 0;

            bool bError = false;
            string programFilesDir = string.Empty;
            int autoLoader = -1;
            bool validationMismatch = true;
            bool bInstall = false;
            bool bUpgrade = false;
            bool bDeploy = false;
            bool interactive = !installInfo.DmParams.Silent;

            if (interactive)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
            }

            installEmpowerLogMessage = Talrelor.Deployment.Properties.Resources.InstallingApplication;

            if (interactive)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, installEmpowerLogMessage);
            }

            bool notInstalled = (!Utilities.IsEmpower && !Utilities.IsMassLynx());

            try
            {
                string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\915BAD1861A15EF4BA33515553F0DAC7";

                if (RegistryUtil.RegKeyExists64(subKey))
                {
                    RegistryUtil.RegDeleteSubKeyTree("HKLM", subKey, true);
                }

                subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\08ADD4529223A6A44A03353241C7F7FC";

                if (RegistryUtil.RegKeyExists64(subKey))
                {
                    RegistryUtil.RegDeleteSubKeyTree("HKLM", subKey, true);
                }

                subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Components\355BEDDFB99062B4A97C9D51479DCAC1";

                if (RegistryUtil.RegKeyExists64(subKey))
                {
                    RegistryUtil.RegDeleteSubKeyTree("HKLM", subKey, true);
                }
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }

            try
            {
                string installMessage = Talrelor.Deployment.Properties.Resources.Install;

                if ((installInfo.ProductDataSource != null && installInfo.ProductDataSource.Count > 0) ||
                                                installInfo.EnableInstallUpgrade)
                {
                    // When neither Empower nor MassLynx is present, ProgramFilesDir is pointed at
                    // the chosen application drive for the duration of the installs. For example,
                    // "D:\" combined with "Program Files" gives "D:\Program Files". The old value
                    // is saved here and written back after the product loops, or before an early
                    // return or on an exception.
                    if (notInstalled)
                    {
                        //On the System Drive e.g. \Program Files
                        string drive = new DirectoryInfo(Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles)).Name;

                        string programfiles = Path.Combine(installInfo.ApplicationDrive, drive);

                        // Save current value
                        string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion";

                        programFilesDir = RegistryUtil.RegGetValue(subKey, "ProgramFilesDir");

                        RegistryUtil.RegSetValue(subKey, "ProgramFilesDir", programfiles);
                    }

                    foreach (Product product in installInfo.ICSInstallableList.Values)
                    {
                        if (product.Selected)
                        {
                            installInfo.Operation = ACTION.Install;
                            bInstall = true;
                            break;
                        }
                    }

                    foreach (Product product in installInfo.ICSUpgradableList.Values)
                    {
                        if (product.Selected)
                        {
                            if (installInfo.Operation == ACTION.Install)
                            {
                                // Install followed by upgrades becomes InstallUpgrade. Upgrades
                                // alone become Upgrade, and firmware alone becomes
                                // FirmwareDeployment.
                                installInfo.Operation = ACTION.InstallUpgrade;
                            }
                            else
                            {
                                installInfo.Operation = ACTION.Upgrade;
                            }

                            bUpgrade = true;
                            break;
                        }
                    }

                    foreach (Product product in installInfo.FirmwareList.Values)
                    {
                        if (product.Selected)
                        {
                            if (!bInstall && !bUpgrade)
                            {
                                installInfo.Operation = ACTION.FirmwareDeployment;
                            }

                            bDeploy = true;
                            break;
                        }
                    }

                    foreach (Product product in installInfo.ICSInstallableList.Values)
                    {
                        if (product.Selected)
                        {
                            appCount = appCount + 1;
                            appSubCount = appSubCount + 1;
                        }
                    }

                    foreach (Product product in installInfo.ICSUpgradableList.Values)
                    {
                        if (product.Selected)
                        {
                            appCount = appCount + 2;
                            appSubCount = appSubCount + 1;
                        }
                    }

                    // Counts only the selected firmware files. A firmware-only run divides
                    // progress by this count.
                    firmCount = firmCount + installInfo.FirmwareList.Values.Cast<Product>().Count(p => p.Selected);

                    if (SilentLogExit(installInfo, appCount))
                    {
                        RestoreProgramFilesDir(notInstalled, programFilesDir);

                        return;
                    }

                    if (appCount > 1)
                    {
                        if (interactive)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableStopButtonDelegate, true);
                        }
                    }

                    if (interactive)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableControlDelegate, true);
                    }

                    if (appCount > 0)
                    {
                        // Upgrades count twice in appCount, installs once, so the share reflects
                        // their extra work. For example, 1 install and 1 upgrade gives appCount 3,
                        // so each share is 100 / 3 = 33.
                        maxValue = 100 / appCount;
                    }

                    if (appCount == 0)
                    {
                        // When no ICS product is selected, the 100 percent is split across the
                        // selected firmware files instead.
                        maxValue = 100 / firmCount;
                    }

                    if (installInfo.Operation == ACTION.Install)
                    {
                        installMessage = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                 , bDeploy ? Talrelor.Deployment.Properties.Resources.InstallationDeploy : Talrelor.Deployment.Properties.Resources.Install);
                    }

                    if (installInfo.Operation == ACTION.Upgrade)
                    {
                        installMessage = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                 , bDeploy ? Talrelor.Deployment.Properties.Resources.UpgradeDeploy : Talrelor.Deployment.Properties.Resources.Upgrade);
                    }

                    if (installInfo.Operation == ACTION.InstallUpgrade)
                    {
                        installMessage = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                 , bDeploy ? Talrelor.Deployment.Properties.Resources.InstallationUpgradeDeploy : Talrelor.Deployment.Properties.Resources.InstallationUpgrade);
                    }

                    if (installInfo.Operation == ACTION.FirmwareDeployment)
                    {
                        installMessage = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                  , Talrelor.Deployment.Properties.Resources.FirmwareDeployment);
                    }

                    Logger.WriteToLog(installMessage);

                    if (Utilities.IsEmpower)
                    {
                        Logger.WriteToEmpowerLog(installMessage, false);
                    }

                    string setupType = installInfo.SetupTypeCustom
                                    ? string.Format(Talrelor.Deployment.Properties.Resources.LogSetupType, "\t", Talrelor.Deployment.Properties.Resources.SetupTypeCustom)
                                    : string.Format(Talrelor.Deployment.Properties.Resources.LogSetupType, "\t", Talrelor.Deployment.Properties.Resources.SetupTypeTypical);

                    Logger.WriteToAllLogs(setupType, false);

                    DateTime currentTime = DateTime.Now;

                    string empowerFolder = "Empower_Checksum_Install_" + currentTime.ToString("yyyy_MM_dd-hh_mm_ss_tt");

                    Utilities.BackupChecksumShell(empowerFolder, "Install_Init");

                    if (Utilities.IsEmpower)
                    {
                        Utilities.RunEmpowerChecksum(empowerFolder, "Install");
                    }

                    if (appCount > 0)
                    {
                        try
                        {
                            // new Version() is 0.0, so if no selected product names a minimum
                            // infrastructure, the check below skips the infrastructure step.
                            Version infraVer = new Version();

                            foreach (Product product in installInfo.ICSInstallableList.Values)
                            {
                                if (product.Selected)
                                {
                                    Version verTemp = product.MinInfrastructureVer;

                                    if ((verTemp != null) &&
                                        (verTemp.CompareTo(infraVer) > 0))
                                    {
                                        infraVer = verTemp;
                                    }
                                }
                            }
                            foreach (Product product in installInfo.ICSUpgradableList.Values)
                            {
                                if (product.Selected)
                                {
                                    Version verTemp = product.MinInfrastructureVer;

                                    if ((verTemp != null) &&
                                        (verTemp.CompareTo(infraVer) > 0))
                                    {
                                        infraVer = verTemp;
                                    }
                                }
                            }

                            Version minInfraVerTemp = new Version(infraVer.ToString());

                            // Infrastructure entries are keyed by Version. A fresh Version with
                            // the same components is built from the highest minimum found, so the
                            // key compares by value.
                            if (installInfo.InfrastructureList.ContainsKey(minInfraVerTemp))
                            {
                                installInfo.Infrastructure =
                                    installInfo.InfrastructureList[minInfraVerTemp] as Product;
                            }

                            if ((installInfo.Infrastructure != null) && (infraVer.CompareTo(new Version(0, 0)) > 0))
                            {
                                if (installInfo.Infrastructure.SetupPath != null)
                                {
                                    Version currentInfraVer = new Version(0, 0, 0);

                                    if (installInfo.Infrastructure.ProductInstalledVersion != null)
                                    {
                                        // An infrastructure that is not installed compares as
                                        // 0.0.0, so any real setup version is newer and gets
                                        // installed.
                                        currentInfraVer = new Version(installInfo.Infrastructure.ProductInstalledVersion);
                                    }

                                    Version infraSetupVer = new Version(installInfo.Infrastructure.ProductVersion);

                                    if (infraSetupVer.CompareTo(currentInfraVer) > 0)
                                    {
                                        if (!this.InstallUpgradeInfrastructure(installInfo, installInfo.DmParams.Silent, empowerFolder))
                                        {
                                            bError = true;
                                            NumberOfFailures = NumberOfFailures + 1;
                                            // A failed infrastructure step aborts the whole
                                            // install workflow; the product loops never run. The
                                            // saved ProgramFilesDir is written back, and the
                                            // completion handler still runs and reports the
                                            // failure count.
                                            RestoreProgramFilesDir(notInstalled, programFilesDir);

                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            // A bad infrastructure version string fails the step like a failed
                            // setup does.
                            bError = true;
                            Console.WriteLine(exp);
                            NumberOfFailures = NumberOfFailures + 1;

                            RestoreProgramFilesDir(notInstalled, programFilesDir);

                            return;
                        }
                    }
                    //End install infrastructure
                    if (stopButtonPressed)
                    {
                        output = string.Format(Talrelor.Deployment.Properties.Resources.ActionStopped, Talrelor.Deployment.Properties.Resources.InstallationUpgrade);

                        Logger.WriteToAllLogs(output, true);

                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);

                        MessageBox.Show(output, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                    else
                    {
                        if (interactive)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                        }

                        bool actionStopped = false;

                        foreach (Product product in installInfo.ICSInstallableList.Values)
                        {
                            if (product.Selected)
                            {
                                max = maxValue;
                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
                                }

                                output = string.Format(Talrelor.Deployment.Properties.Resources.LogInstallingProduct, product.ProductDisplayName, product.ProductVersion);

                                Logger.WriteToLog(output, true, false);

                                autoLoader = product.RunAutoLoader;

                                if (product.ProductCode == "{EC93AFCD-DDF4-482A-AB55-380363DDD488}")
                                {
                                    this.InstallJava = true;
                                }

                                // appSubCount counts installs plus upgrades. Stop is disabled once
                                // the last one begins, even if firmware follows.
                                appSubCount--;

                                if (appSubCount == 0)
                                {
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableStopButtonDelegate, false);
                                    }
                                }

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate,
                                                                product.ProductCode, false, Task.Install, false);
                                }

                                output = string.Format(Talrelor.Deployment.Properties.Resources.LogInstallingProduct, product.ProductDisplayName, product.ProductVersion);

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                string productName = string.Empty;
                                string installLog = string.Empty;
                                string arguments = string.Empty;

                                if (!string.IsNullOrEmpty(installInfo.DefaultMsDetector) &&
                                     product.ProductCode == installInfo.DefaultMsDetector)
                                {
                                    ArrayList paths = Utilities.FindAssemblyFromGAC("MSInterop.dll");

                                    if (paths.Count > 0)
                                    {
                                        CleanupUtil.RemoveAssemblyFromCache(paths);
                                    }
                                }

                                try
                                {
                                    Utilities.RestoreChecksumShell(empowerFolder);

                                    Utilities.BackupChecksumShell(empowerFolder, "Install_" + product.ProductName);

                                    productName = (!string.IsNullOrEmpty(product.ProductName)) ? product.ProductName : "Instrument_Driver";

                                    installLog = Utilities.MsiLogFile(productName, "I");

                                    // Install argument templates take a single placeholder, {0} =
                                    // the MSI log file path.
                                    arguments = string.Format(product.Args, installLog);

                                    exitCode = ProcessUtil.CreateProcess(product.SetupPath, arguments);
                                }
                                catch (Exception exp)
                                {
                                    Console.WriteLine(exp);
                                    Logger.WriteToErrorLog(exp.Message);
                                    Logger.WriteToAllLogs(string.Format(Talrelor.Deployment.Properties.Resources.UnknownError, product.ProductDisplayName));
                                }
                                string dhcpServiceName = "Talrelor DHCP Server";

                                // Retries happen only while the DHCP service is absent after a
                                // failed install. If the service exists, the failure is reported
                                // at once.
                                if (exitCode != 0 && exitCode != 3010)
                                {
                                    if (!Utilities.FindService(dhcpServiceName))
                                    {
                                        output = "";
                                        output = string.Format("{0} {1}"
                                                               , Talrelor.Deployment.Properties.Resources.LogFailed, string.Format(Talrelor.Deployment.Properties.Resources.ErrorCode, exitCode));

                                        Logger.WriteToLog(output, true, false);

                                        // attempts starts at 1 and the loop stops below 3, so
                                        // there are at most two retries, 10 seconds apart, for
                                        // three runs in total. Each retry gets its own checksum
                                        // backup and a log suffixed I1 or I2.
                                        int attempts = 1;

                                        while (attempts < 3)
                                        {
                                            if (exitCode == 0 || exitCode == 3010 || Utilities.FindService(dhcpServiceName))
                                            {
                                                break;
                                            }

                                            Thread.Sleep(10000);

                                            output = string.Format(Talrelor.Deployment.Properties.Resources.LogInstallingProduct,
                                                                   product.ProductDisplayName,
                                                                   product.ProductVersion);
                                            Logger.WriteToLog(output, true, false);

                                            Utilities.RestoreChecksumShell(empowerFolder);

                                            Utilities.BackupChecksumShell(empowerFolder, string.Format("Install_{0}_{1}", attempts.ToString(CultureInfo.InvariantCulture), product.ProductName));

                                            installLog = Utilities.MsiLogFile(productName, "I" + attempts.ToString(CultureInfo.InvariantCulture));

                                            arguments = string.Format(product.Args, installLog);

                                            exitCode = ProcessUtil.CreateProcess(product.SetupPath, arguments);

                                            attempts++;

                                            output = "";
                                            output = string.Format("{0} {1}"
                                                               , Talrelor.Deployment.Properties.Resources.LogFailed, string.Format(Talrelor.Deployment.Properties.Resources.ErrorCode, exitCode));

                                            Logger.WriteToLog(output, true, false);
                                        }
                                    }
                                }

                                // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                                if (exitCode != 0 && exitCode != 3010)
                                {
                                    string msg;
                                    Utilities.GetSetupExitCodeAndMessage(product.ProductName, out msg);

                                    output = "";

                                    output = string.Format(Talrelor.Deployment.Properties.Resources.InstallationOperationFailed, product.ProductDisplayName);

                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Logger.WriteToAllLogs(output);

                                    if (!string.IsNullOrEmpty(msg))
                                    {
                                        Logger.WriteToAllLogs(msg);
                                    }
                                    else
                                    {
                                        Logger.WriteToAllLogs(string.Format(Talrelor.Deployment.Properties.Resources.InstallationErrorStatus, product.ProductDisplayName, product.ProductVersion, exitCode));
                                    }

                                    msg = !string.IsNullOrEmpty(msg) ? msg : string.Format("{0} {1}"
                                                           , Talrelor.Deployment.Properties.Resources.LogFailed, string.Format(Talrelor.Deployment.Properties.Resources.ErrorCode, exitCode));

                                    output = output + Environment.NewLine + msg;

                                    bError = true;
                                    NumberOfFailures = NumberOfFailures + 1;

                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                        MessageBox.Show(output, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.OK);
                                    }

                                    output = string.Empty;
                                        
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                                    }

                                    Utilities.SetSetupExitCodeAndMessage(product.ProductName, string.Empty);
                                }
                                else
                                {
                                    // Only a product whose RunAutoLoader value is 1 turns the
                                    // autoloader on after a successful install.
                                    if (autoLoader == 1)
                                    {
                                        installInfo.RunAutoLoader = true;
                                    }

                                    try
                                    {
                                        if (!string.IsNullOrEmpty(product.PackageDef))
                                        {
                                            string dir = Path.Combine
                                            (Utilities.ICSInstalledDir
                                            , "Settings");

                                            string packageDef = product.ProductName + ".pkgdef";

                                            string destPackageDef = Path.Combine(dir, packageDef);

                                            // Clears attributes such as read-only so the
                                            // overwriting copy below does not fail.
                                            if (File.Exists(destPackageDef))
                                            {
                                                File.SetAttributes(destPackageDef, FileAttributes.Normal);
                                            }

                                            File.Copy(product.PackageDef, destPackageDef, true);
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        Logger.WriteToErrorLog(exp.Message);
                                    }

                                    // Any successful install sets Restart, which the completion
                                    // path copies to RebootRequired.
                                    validationMismatch = true;

                                    installInfo.Restart = true;

                                    output = string.Format(Talrelor.Deployment.Properties.Resources.InstallationSuccess, product.ProductDisplayName);
                                }

                                if (!bError)
                                {
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Logger.WriteToAllLogs(output);
                                }

                                if (bError)
                                {
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Logger.WriteToEmpowerLog(output, true);
                                }

                                Logger.WriteToLog(string.Empty, false);

                                if (product.ProductCode == "{18795076-4561-4C7A-B474-03A78BF7F0FF}" && !bError)
                                {
                                    exitCode = InstallAgilentICFPackages(installInfo);
                                }

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate,
                                            product.ProductCode, true, Task.Install, bError);
                                }

                                bError = false;

                                if (stopButtonPressed)
                                {
                                    output = string.Format(Talrelor.Deployment.Properties.Resources.ActionStopped, Talrelor.Deployment.Properties.Resources.InstallationUpgrade);

                                    Logger.WriteToAllLogs(output, true);

                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);

                                    MessageBox.Show(output, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Stop);

                                    // actionStopped makes the upgrade and firmware loops below
                                    // skip every remaining item.
                                    actionStopped = true;

                                    break;
                                }

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                                }
                            }
                        }

                        foreach (Product product in installInfo.ICSUpgradableList.Values)
                        {
                            if (product.Selected && !actionStopped)
                            {
                                max = maxValue;

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
                                }

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate,
                                        product.ProductCode, false, Task.Upgrade, false);
                                }

                                output = string.Format(Talrelor.Deployment.Properties.Resources.LogUpgradingProduct, product.ProductDisplayName, product.ProductInstalledVersion, product.ProductVersion);
                                
                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                output = string.Format(Talrelor.Deployment.Properties.Resources.LogUpgradingProduct, product.ProductDisplayName, product.ProductInstalledVersion, product.ProductVersion);

                                Logger.WriteToLog(output, true, false);

                                autoLoader = product.RunAutoLoader;

                                if (product.ProductCode == "{EC93AFCD-DDF4-482A-AB55-380363DDD488}")
                                {
                                    this.InstallJava = true;
                                }

                                string rLog = string.Empty;

                                appSubCount--;

                                if (appSubCount == 0)
                                {
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableStopButtonDelegate, false);
                                    }
                                }

                                // An upgrade first runs the uninstall of the installed product
                                // with the same ProductCode, using an ordinal compare. The install
                                // only proceeds when that uninstall returns 0 or 3010, or when no
                                // such product is found.
                                exitCode = 0;

                                if (installInfo.ICSRemovableList != null)
                                {
                                    foreach (Product removable in installInfo.ICSRemovableList.Values)
                                    {
                                        if (string.CompareOrdinal(removable.ProductCode, product.ProductCode) == 0)
                                        {
                                            Utilities.DeleteTransforms(removable.ProductCode);

                                            Utilities.RestoreChecksumShell(empowerFolder);

                                            Utilities.BackupChecksumShell(empowerFolder, "U_Remove_" + product.ProductName);

                                            string productName = (!string.IsNullOrEmpty(product.ProductName)) ? product.ProductName : "Instrument_Driver";

                                            rLog = Utilities.MsiLogFile(productName, "U");

                                            // Same argument rule as in removal: substitute the
                                            // WLOG_FILE token if present, otherwise format {0} =
                                            // product code and {1} = log path.
                                            string arguments = (removable.Args.ToLower().Contains("wlog_file"))
                                                                  ? Regex.Replace(removable.Args, "WLOG_FILE", m => rLog, RegexOptions.IgnoreCase)
                                                                  : string.Format(removable.Args, removable.ProductCode, rLog);

                                            exitCode = ProcessUtil.CreateProcess(removable.UninstallCommand, arguments);
                                            break;
                                        }
                                    }
                                }

                                if (exitCode == 0 || exitCode == 3010)
                                {
                                    if (product.ProductCode == "{18795076-4561-4C7A-B474-03A78BF7F0FF}")
                                    {
                                        InstallAgilentICFPackages(installInfo);
                                    }

                                    // Only for products whose Manufacturer is LEGACYMS, compared
                                    // in upper case, and only after the old version was removed
                                    // successfully.
                                    if (!string.IsNullOrEmpty(product.Manufacturer) && product.Selected && product.Manufacturer.ToUpper() == "LEGACYMS")
                                    {
                                        PreventDeleteMst(product);
                                    }

                                    {
                                        max = maxValue;
                                        if (interactive)
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
                                        }

                                        Utilities.RestoreChecksumShell(empowerFolder);

                                        Utilities.BackupChecksumShell(empowerFolder, "U_Install_" + product.ProductName);

                                        if (!string.IsNullOrEmpty
                                                (installInfo.DefaultMsDetector) &&
                                                product.ProductCode == installInfo.DefaultMsDetector)
                                        {
                                            ArrayList paths = Utilities.FindAssemblyFromGAC("MSInterop.dll");

                                            if (paths.Count > 0)
                                            {
                                                CleanupUtil.RemoveAssemblyFromCache(paths);
                                            }
                                        }

                                        // The install log path of the upgrade is the rLog produced
                                        // by the uninstall step, so both runs write to the same
                                        // "U" log.
                                        string arguments = string.Format(product.Args, rLog);

                                        exitCode = ProcessUtil.CreateProcess(product.SetupPath, arguments);
                                        string dhcpServiceName = "Talrelor DHCP Server";

                                        if (exitCode != 0 && exitCode != 3010)
                                        {
                                            if (!Utilities.FindService(dhcpServiceName))
                                            {
                                                output = "";
                                                output = string.Format("{0} {1}"
                                                               , Talrelor.Deployment.Properties.Resources.LogFailed, string.Format(Talrelor.Deployment.Properties.Resources.ErrorCode, exitCode));

                                                if (interactive)
                                                {
                                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                                }

                                                Logger.WriteToLog(output, true, false);

                                                int attempts = 1;

                                                // This is the same retry rule as for fresh installs:
                                                // at most two more runs, 10 seconds apart, while the
                                                // DHCP service is absent. Here the same rLog is
                                                // reused for every run.
                                                while (attempts < 3)
                                                {
                                                    if (exitCode == 0 || exitCode == 3010 || Utilities.FindService(dhcpServiceName))
                                                    {
                                                        break;
                                                    }

                                                    Thread.Sleep(10000);

                                                    output = string.Format(Talrelor.Deployment.Properties.Resources.LogInstallingProduct,
                                                                           product.ProductDisplayName,
                                                                           product.ProductVersion);

                                                    if (interactive)
                                                    {
                                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                                    }

                                                    Logger.WriteToLog(output, true, false);

                                                    arguments = string.Format(product.Args, rLog);

                                                    exitCode = ProcessUtil.CreateProcess(product.SetupPath, arguments);

                                                    attempts++;

                                                    output = "";
                                                    output = string.Format("{0} {1}"
                                                                   , Talrelor.Deployment.Properties.Resources.LogFailed, string.Format(Talrelor.Deployment.Properties.Resources.ErrorCode, exitCode));

                                                    if (interactive)
                                                    {
                                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                                    }

                                                    Logger.WriteToLog(output, true, false);
                                                }
                                            }
                                        }

                                    }
                                }

                                // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                                if (exitCode != 0 && exitCode != 3010)
                                {
                                    string msg;
                                    Utilities.GetSetupExitCodeAndMessage(product.ProductName, out msg);

                                    output = "";

                                    output = string.Format(Talrelor.Deployment.Properties.Resources.UpgradeOperationFailed, product.ProductDisplayName);

                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Logger.WriteToAllLogs(output);

                                    output += Environment.NewLine;

                                    msg = !string.IsNullOrEmpty(msg)
                                            ? msg
                                            : Talrelor.Deployment.Properties.Resources.LogFailed + string.Format(Talrelor.Deployment.Properties.Resources.ErrorCode, exitCode);

                                    output += msg;

                                    Logger.WriteToAllLogs(msg);

                                    bError = true;
                                    NumberOfFailures = NumberOfFailures + 1;

                                    if (interactive)
                                    {
                                        if (interactive)
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                        }

                                        MessageBox.Show(output, product.ProductDisplayName, MessageBoxButton.OK);
                                    }

                                    output = string.Empty;
                                    
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Utilities.SetSetupExitCodeAndMessage(product.ProductName, string.Empty);
                                }
                                else
                                {
                                    if (autoLoader == 1)
                                    {
                                        installInfo.RunAutoLoader = true;
                                    }

                                    validationMismatch = true;

                                    installInfo.Restart = true;

                                    try
                                    {
                                        if (!string.IsNullOrEmpty(product.PackageDef))
                                        {
                                            string dir = Path.Combine
                                            (Utilities.ICSInstalledDir
                                            , "Settings");

                                            string packageDef = product.ProductName + ".pkgdef";

                                            string destPackageDef = Path.Combine(dir, packageDef);

                                            if (File.Exists(destPackageDef))
                                            {
                                                File.SetAttributes(destPackageDef, FileAttributes.Normal);
                                            }

                                            File.Copy(product.PackageDef, destPackageDef, true);
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        Logger.WriteToErrorLog(exp.Message);
                                    }

                                    output = string.Format(Talrelor.Deployment.Properties.Resources.UpgradeSuccess, product.ProductDisplayName);
                                }

                                if (!bError)
                                {
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Logger.WriteToAllLogs(output);
                                }

                                Logger.WriteToLog(string.Empty, false);

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate,
                                        product.ProductCode, true, Task.Upgrade, bError);
                                }

                                bError = false;

                                if (stopButtonPressed)
                                {
                                    output = string.Format(Talrelor.Deployment.Properties.Resources.ActionStopped, Talrelor.Deployment.Properties.Resources.InstallationUpgrade);
                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Logger.WriteToAllLogs(output, true);

                                    MessageBox.Show(output, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Stop);

                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                                    }

                                    actionStopped = true;

                                    break;
                                }

                                if (interactive)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                                }
                            }
                        }

                        // With the firmware list hidden, progress is shown on the single summary
                        // row keyed by the Firmware resource text. It is marked current here and
                        // finished after the loop.
                        if (!installInfo.ShowFirmwareList && !actionStopped)
                        {
                            if (interactive)
                            {
                                if (bDeploy)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate,
                                      Talrelor.Deployment.Properties.Resources.Firmware, false, Task.DeployEx, false);
                                }
                            }
                        }

                        foreach (Product firmware in installInfo.FirmwareList.Values)
                        {
                            {
                                if (firmware.Selected && !actionStopped)
                                {
                                    try
                                    {
                                        bError = false;

                                        // Any selected firmware sets RunAutoLoader, whatever the
                                        // product settings are.
                                        installInfo.RunAutoLoader = true;

                                        string fname = Path.GetFileName(firmware.SetupPath);

                                        max = maxValue;
                                        if (interactive)
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
                                        }

                                        if (installInfo.ShowFirmwareList)
                                        {
                                            if (interactive)
                                            {
                                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate,
                                                    firmware.ProductCode, false, Task.Deploy, false);
                                            }
                                        }

                                        output = string.Format(Talrelor.Deployment.Properties.Resources.UpgradingFirmware, fname);

                                        Logger.WriteToAllLogs(output);

                                        if (installInfo.ShowFirmwareList)
                                        {
                                            if (interactive)
                                            {
                                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                            }
                                        }

                                        if (!installInfo.ShowFirmwareList)
                                        {
                                            if (interactive)
                                            {
                                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, Talrelor.Deployment.Properties.Resources.DeployingFirmware);
                                            }
                                        }

                                        string firmwareDir = Path.Combine(Utilities.ICSInstalledDir, "Firmware");

                                        string destFirmware = Path.Combine(firmwareDir, fname);

                                        // Clears attributes such as read-only so the File.Copy
                                        // overwrite below does not fail.
                                        if (File.Exists(destFirmware))
                                        {
                                            File.SetAttributes(destFirmware, FileAttributes.Normal);
                                        }

                                        // Remove lower versions of same personality/model in ICS Firmware folder
                                        try
                                        {
                                            // Make sure this is an Update and not a REPAIR
                                            if (!string.IsNullOrEmpty(firmware.ProductInstalledVersion))
                                            {
                                                // Only when the firmware is already installed,
                                                // meaning an update rather than a first deploy.
                                                // Older .sft files with the same PersonalityID and
                                                // ProductID are deleted, so one version per model
                                                // remains.
                                                string[] files = Directory.GetFiles(Path.Combine(Utilities.ICSInstalledDir, "Firmware"), "*.sft");

                                                foreach (string file in files)
                                                {
                                                    FlashHeader currentFirmware = new FlashHeader(file);

                                                    FlashHeader newFirmware = new FlashHeader(firmware.SetupPath);

                                                    if ((currentFirmware.PersonalityID == newFirmware.PersonalityID) &&
                                                        (currentFirmware.ProductID == newFirmware.ProductID))
                                                    {
                                                        Version currentFirmwareVersion = new Version(currentFirmware.Version);

                                                        Version newFirmwareVersion = new Version(newFirmware.Version);
                                                        //If version number of new firmware is greater, delete the older firmware
                                                        if ((newFirmwareVersion.CompareTo(currentFirmwareVersion) > 0))
                                                        {
                                                            File.Delete(file);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception exp)
                                        {
                                            Logger.WriteToErrorLog(exp.Message);
                                        }

                                        File.Copy(firmware.SetupPath, destFirmware, true);

                                        output = string.Format(Talrelor.Deployment.Properties.Resources.FirmwareDeployed, fname, firmware.ProductVersion);

                                        Logger.WriteToAllLogs(output);

                                        if (installInfo.ShowFirmwareList)
                                        {
                                            if (interactive)
                                            {
                                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                            }
                                        }

                                        if (!installInfo.ShowFirmwareList)
                                        {
                                            if (interactive)
                                            {
                                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, Talrelor.Deployment.Properties.Resources.FirmwareDeployedGeneric);
                                            }
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        Logger.WriteToErrorLog(exp.Message);
                                        bError = true;
                                    }

                                    if (installInfo.ShowFirmwareList)
                                    {
                                        if (interactive)
                                        {
                                            try
                                            {
                                                // Only firmware rows whose Action is "Deploy" and
                                                // whose ProductCode matches are updated. The row
                                                // shows the deployed state and the new version.
                                                // FirstOrDefault yields null when no row matches,
                                                // and the surrounding catch absorbs that.
                                                ProductStatusDataSource.Where(source =>
                                                                              source.Action == "Deploy" &&
                                                                              source.ProductCode ==
                                                                              firmware.ProductCode).FirstOrDefault().InstalledVersion =
                                                    Talrelor.Deployment.Properties.Resources.Deployed;
                                                ProductStatusDataSource.Where(source =>
                                                                              source.Action == "Deploy" &&
                                                                              source.ProductCode ==
                                                                              firmware.ProductCode).FirstOrDefault().Version
                                                        = firmware.ProductVersion;
                                                var rows = this.Dispatcher.Invoke(() => (from CollectionViewGroup cvg in listViewICSStatus.Items.Groups
                                                        from ProductInfo info in cvg.Items
                                                        select new { cvg, info }).ToList());

                                                foreach (var item in rows.Where(row => row.info.ProductCode == firmware.ProductCode).Select(row => row.info))
                                                {
                                                    if (!bError)
                                                    {
                                                        item.Progress = (int)Progress.Current;
                                                        item.ProgressImage = "success";
                                                    }
                                                    else
                                                    {
                                                        item.Progress = (int)Progress.Failed;
                                                        item.ProgressImage = "failed";
                                                    }

                                                    Action action = () =>
                                                    {
                                                        UIElement uie =
                                                            listViewICSStatus.ItemContainerGenerator.ContainerFromItem(item) as UIElement;

                                                        uie.IsEnabled = false;

                                                        ((ListViewItem)uie).FontWeight = FontWeights.Normal;
                                                    };

                                                    // This runs on the worker thread, so the list's
                                                    // groups and the row container are read and
                                                    // changed through a synchronous
                                                    // Dispatcher.Invoke. The worker waits until the row
                                                    // is greyed before moving to the next firmware file.
                                                    this.Dispatcher.Invoke(DispatcherPriority.Normal, action);
                                                }
                                            }
                                            catch (Exception exp)
                                            {
                                                Logger.WriteToErrorLog(exp.Message);
                                            }
                                        }
                                    }

                                    Logger.WriteToLog(string.Empty, false);

                                    if (interactive)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                                    }
                                }
                            }
                        }

                        if (!installInfo.ShowFirmwareList && !actionStopped)
                        {
                            if (interactive)
                            {
                                if (bDeploy)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressListDelegate,
                                        Talrelor.Deployment.Properties.Resources.Firmware, true, Task.DeployEx, bError);
                                }
                            }
                        }
                    }

                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateWizardDataDelegate, installInfo);

                    string valueName = string.Empty;

                    if (notInstalled)
                    {
                        string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion";

                        valueName = "ProgramFilesDir";

                        // Restores the ProgramFilesDir value saved before the installs.
                        RegistryUtil.RegSetValue(subKey, valueName, programFilesDir);
                    }

                    this.InstallJavaRuntime(installInfo);

                    if (installInfo.Companion != null && validationMismatch != false)
                    {
                        ExecuteCompanion(installInfo, installInfo.DmParams.Silent, empowerFolder);
                    }
                    else if (installInfo.Companion == null)
                    {
                        if (validationMismatch)
                        {
                            Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.CompanionSetupNotFound);
                        }
                    }

                    if (interactive)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, Talrelor.Deployment.Properties.Resources.CompletingConfiguration);
                    }

                    valueName = "DependOnService";

                    RegistryUtil.RegDbRemoveValueFromMultiString("SYSTEM\\\\CurrentControlSet\\\\Services\\\\TalrelorService", valueName, "TalrelorICSCompanionSvc");

                    if (isEmpower)
                    {
                        Utilities.RunEmpowerChecksum(empowerFolder, "Install_End");
                    }
                }
                else
                {
                    SilentLogExit(installInfo, 0);
                    return;
                }

                // The log file stays closed while the validation helper runs, and reopens
                // afterwards.
                Logger.CloseLogFile();

                if (validationMismatch)
                {
                    RunValidation();
                }

                Logger.OpenLogFile();
            }
            catch (Exception exp)
            {
                // Counted as a failure; ProgramFilesDir is written back and the validation runs,
                // as after a failed product.
                Logger.WriteToErrorLog(exp.Message);
                NumberOfFailures = NumberOfFailures + 1;

                // The exception can come before the value was saved; then there is nothing to restore.
                if (!string.IsNullOrEmpty(programFilesDir))
                {
                    RestoreProgramFilesDir(notInstalled, programFilesDir);
                }

                Logger.CloseLogFile();

                if (validationMismatch)
                {
                    RunValidation();
                }

                Logger.OpenLogFile();
            }

            this.RunAutoLoader = installInfo.RunAutoLoader;

            output = NumberOfFailures > 0 ? Talrelor.Deployment.Properties.Resources.LogCompletedWithError : Talrelor.Deployment.Properties.Resources.LogCompletedSuccess;

            if (interactive)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
            }

            Logger.WriteToLog(string.Empty);
            Logger.WriteToLog(output, true, false);
            Logger.WriteToLog(string.Empty);
        }

        public static void RunValidation()
        {
            try
            {
                string installDir = RegistryUtil.RegGetValue("SOFTWARE\\Talrelor\\DM", "HelperPath");

                string setupHelperPath;

                if (!string.IsNullOrEmpty(installDir))
                {
                    // HelperPath comes from the DM registry key. Without it, a path built from the
                    // Program Files folder name is tried, and nothing runs unless the file exists.
                    setupHelperPath =
                        Path.Combine(installDir, "SetupHelper.exe");
                }
                else
                {
                    string drive = new DirectoryInfo(
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).Name;

                    setupHelperPath = Path.Combine(drive, "SetupHelper.exe");
                }

                if (!string.IsNullOrEmpty(setupHelperPath) && File.Exists(setupHelperPath))
                {
                    ProcessUtil.CreateProcess(setupHelperPath, "-validate -dmMode", true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public bool InstallUpgradeInfrastructure(WizardData installInfo, bool silent, string folder)
        {
            try
            {
                if (installInfo.Infrastructure != null)
                {
                    if (installInfo.Infrastructure.SetupPath != null)
                    {
                        double max;
                        string output;
                        int result = -1;
                        bool install = true;

                        if (!string.IsNullOrEmpty(installInfo.Infrastructure.ProductInstalledVersion))
                        {
                            Version currentInfraVer = new Version(installInfo.Infrastructure.ProductInstalledVersion);

                            if (!string.IsNullOrEmpty(installInfo.Infrastructure.ProductVersion))
                            {
                                Version newInfraVer = new Version(installInfo.Infrastructure.ProductVersion);

                                result = newInfraVer.CompareTo(currentInfraVer);

                                if (result == 0)
                                {
                                    install = false;
                                }
                            }
                            else
                            {
                                install = false;
                            }
                        }

                        if (install)
                        {
                            int exitCode = -1;
                            max = 3;

                            if (!silent)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
                            }

                            string ilog = string.Empty;

                            // result > 0 means the setup is newer than the installed
                            // infrastructure, so the old one is uninstalled first. result stays -1
                            // when nothing is installed, and a negative compare also installs
                            // without an uninstall.
                            if (result > 0)
                            {
                                output = string.Format(Talrelor.Deployment.Properties.Resources.RemovingICSInfrastructure, installInfo.Infrastructure.ProductInstalledVersion);

                                if (!silent)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                Logger.WriteToLog(output, true, false);

                                Utilities.RestoreChecksumShell(folder);

                                Utilities.BackupChecksumShell(folder, "Infra_remove");

                                ilog = Utilities.MsiLogFile("INFRA", "U");

                                string arguments = string.Format(installInfo.Infrastructure.UninstallArgs, installInfo.Infrastructure.ProductCode, ilog);

                                exitCode = ProcessUtil.CreateProcess(installInfo.Infrastructure.UninstallCommand, arguments);

                                // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                                if (exitCode != 0 && exitCode != 3010)
                                {
                                    // Exit codes above 1000 are reported as installer errors with
                                    // the code. The nested branches decide which text is logged
                                    // before the stop message.
                                    if (exitCode > 1000)
                                    {
                                        if ((exitCode != 0) && (exitCode < 1000))
                                        {
                                            output = string.Format(Talrelor.Deployment.Properties.Resources.UnknownError, Talrelor.Deployment.Properties.Resources.ICSInfrastructure);
                                            Logger.WriteToAllLogs(output);
                                        }

                                        if ((exitCode != 0) && (exitCode > 1000))
                                        {
                                            output = string.Format(Talrelor.Deployment.Properties.Resources.MsiError, exitCode, Talrelor.Deployment.Properties.Resources.ICSInfrastructure);
                                            Logger.WriteToAllLogs(output);
                                        }

                                        if (!silent)
                                        {
                                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                        }
                                    }

                                    if (!silent)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);

                                        output += Environment.NewLine;
                                        output += Environment.NewLine;
                                        output += Talrelor.Deployment.Properties.Resources.DMWillExit;

                                        MessageBox.Show(output
                                                        , Talrelor.Deployment.Properties.Resources.AppName
                                                        , MessageBoxButton.OK
                                                        , MessageBoxImage.Stop);
                                    }

                                    Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.DMTerminated);

                                    return false;
                                }

                                if ((exitCode == 0) || (exitCode == 3010))
                                {
                                    output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedRemovingICSInfrastructure, installInfo.Infrastructure.ProductInstalledVersion);

                                    if (!silent)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }

                                    Logger.WriteToAllLogs(output);
                                }
                            }

                            Logger.WriteToLog(string.Empty, false);

                            output = string.Format(Talrelor.Deployment.Properties.Resources.InstallingICSInfrastructure, installInfo.Infrastructure.ProductVersion);

                            if (!silent)
                            {
                                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                            }

                            Logger.WriteToLog(output, true, false);

                            Utilities.RestoreChecksumShell(folder);

                            Utilities.BackupChecksumShell(folder, "Infra_install");

                            // After an uninstall, the "U" log file from that step is reused for
                            // the install. Otherwise a fresh "I" log is created.
                            if (result <= 0)
                            {
                                ilog = Utilities.MsiLogFile("INFRA", "I");
                            }

                            string arguments2 = string.Format(installInfo.Infrastructure.Args, ilog);

                            exitCode = ProcessUtil.CreateProcess(installInfo.Infrastructure.SetupPath, arguments2);

                            // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                            if (exitCode != 0 && exitCode != 3010)
                            {
                                if (exitCode > 1000)
                                {
                                    if ((exitCode != 0) && (exitCode < 1000))
                                    {
                                        output = string.Format(Talrelor.Deployment.Properties.Resources.UnknownError, Talrelor.Deployment.Properties.Resources.ICSInfrastructure);
                                        Logger.WriteToAllLogs(output);
                                    }

                                    if ((exitCode != 0) && (exitCode > 1000))
                                    {
                                        output = string.Format(Talrelor.Deployment.Properties.Resources.MsiError, exitCode, Talrelor.Deployment.Properties.Resources.ICSInfrastructure);
                                        Logger.WriteToAllLogs(output);
                                    }

                                    if (!silent)
                                    {
                                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                    }
                                }

                                if (!silent)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);

                                    output += Environment.NewLine;
                                    output += Environment.NewLine;
                                    output += Talrelor.Deployment.Properties.Resources.DMWillExit;

                                    MessageBox.Show(output
                                                    , Talrelor.Deployment.Properties.Resources.AppName
                                                    , MessageBoxButton.OK
                                                    , MessageBoxImage.Stop);
                                }

                                Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.DMTerminated);

                                return false;
                            }

                            if ((exitCode == 0) || (exitCode == 3010))
                            {
                                output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedInstallingICSInfrastructure, installInfo.Infrastructure.ProductVersion);

                                if (!silent)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }

                                Logger.WriteToAllLogs(output);

                                if (!silent)
                                {
                                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                                }
                            }

                            Logger.WriteToLog(string.Empty, false);
                        }
                    }

                    if (!silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
                    }
                }
            }
            catch (Exception exp)
            {
                Console.WriteLine(exp);
                Logger.WriteToAllLogs(string.Format(Talrelor.Deployment.Properties.Resources.UnknownError, Talrelor.Deployment.Properties.Resources.ICSInfrastructure));
                return false;
            }
            {
                // Reached only after the try block completes. The failure branches above and a
                // logged exception return false.
                return true;
            }
        }

        public void ExecuteCompanion(WizardData installInfo, bool silent, string folder)
        {            
            string output = string.Empty;

            output = string.Format(Talrelor.Deployment.Properties.Resources.Executing, Talrelor.Deployment.Properties.Resources.Companion);

            Logger.WriteToLog(output, true, false);

            if (!silent)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
            }

            // execute the companion setup program after install update/upgrade
            if (installInfo.Companion != null && !string.IsNullOrEmpty(installInfo.Companion.SetupPath))
            {
                // The log is closed around the companion setup and reopened before its result is
                // written.
                Logger.CloseLogFile();

                // execute the companion setup program after install update/upgrade

                Utilities.RestoreChecksumShell(folder);

                Utilities.BackupChecksumShell(folder, "Run_Companion");

                string ilog = Utilities.MsiLogFile("ICI", "I");

                string arguments = string.Format(installInfo.Companion.Args, ilog);

                int exitCode = ProcessUtil.CreateProcess(installInfo.Companion.SetupPath, arguments);

                Logger.OpenLogFile();

                // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                if (exitCode == 0 || exitCode == 3010)
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.ExecutedSuccessfully, Talrelor.Deployment.Properties.Resources.Companion);

                    if (!silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                    }

                    Logger.WriteToAllLogs(output);

                }
                else
                {
                    if (exitCode < 1000)
                    {
                        Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.CompanionSetupUnknown);

                        if (!silent)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, Talrelor.Deployment.Properties.Resources.CompanionSetupUnknown);
                        }
                    }

                    if (exitCode > 1000)
                    {
                        output = string.Format(Talrelor.Deployment.Properties.Resources.MsiError, exitCode, Talrelor.Deployment.Properties.Resources.Companion);

                        if (!silent)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                        }

                        Logger.WriteToAllLogs(output);
                    }
                }
            }
            else
            {
                if (!silent)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, Talrelor.Deployment.Properties.Resources.CompanionSetupNotFound);
                }

                Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.CompanionSetupNotFound);
            }

            Logger.WriteToAllLogs(string.Empty, false);

            // The reboot registry value is reset after every companion run, found or not.
            Utilities.SetRebootRegValue(0);

            if (!silent)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, string.Empty);
            }
        }

        public static bool SilentLogExit(WizardData installInfo, int icsCount)
        {
            string installMessage;
            bool isEmpower = Utilities.IsEmpower;

            // In silent mode with nothing to do, the intended action and a nothing-to-do line are
            // logged, and true tells the caller to return.
            if (icsCount == 0 && installInfo.DmParams.Silent)
            {
                if (installInfo.DmParams.Operation == ACTION.InstallAll)
                {
                    installMessage = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                     , Talrelor.Deployment.Properties.Resources.Install);

                    Logger.WriteToLog(installMessage);

                    if (isEmpower)
                    {
                        Logger.WriteToEmpowerLog(installMessage, false);
                    }

                    Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.SilentModeNoICSToInstall);
                }

                if (installInfo.DmParams.Operation == ACTION.UpgradeAll)
                {
                    installMessage = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                    , Talrelor.Deployment.Properties.Resources.Upgrade);

                    Logger.WriteToLog(installMessage);
                    
                    if (isEmpower)
                    {
                        Logger.WriteToEmpowerLog(installMessage, false);
                    }

                    Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.SilentModeNoICSToUpgrade);
                }

                if (installInfo.DmParams.Operation == ACTION.InstallAndUpgradeAll)
                {
                    installMessage = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                     , Talrelor.Deployment.Properties.Resources.InstallationUpgrade);

                    Logger.WriteToLog(installMessage);
                    
                    if (isEmpower)
                    {
                        Logger.WriteToEmpowerLog(installMessage, false);
                    }

                    Logger.WriteToAllLogs(Talrelor.Deployment.Properties.Resources.SilentModeNoICSToInstallUpgrade);
                }

                return true;
            }

            return false;
        }

        public int InstallAgilentICFPackages(WizardData installInfo)
        {
            string output;
            int exitCode = -1;

            string ilog;

            // Each package is installed only if it is known and not installed yet. The package
            // Args field supplies the MSI path for msiexec /i.
            if (installInfo.AgilentICFInstallPackage != null && string.IsNullOrEmpty(installInfo.AgilentICFInstallPackage.ProductInstalledVersion))
            {
                output = string.Format(Talrelor.Deployment.Properties.Resources.InstallingProduct, Talrelor.Deployment.Properties.Resources.AgilentICF);

                if (!installInfo.DmParams.Silent)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                }

                Logger.WriteToLog(output, true, false);

                ilog = Utilities.MsiLogFile("AgilentLC-ICF", "I");

                string installFolder = Path.Combine(Utilities.GetICSInstallDir(), "AgilentLC");
                string command = "MSIEXEC";
                string args = string.Format("/i \"{0}\" INSTALLDIR=\"{1}\" /L*v+ \"{2}\" /qn",
                    installInfo.AgilentICFInstallPackage.Args, installFolder, ilog);

                exitCode = ProcessUtil.CreateProcess(command, args);

                if (exitCode == 0)
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedInstallingProduct, Talrelor.Deployment.Properties.Resources.AgilentICF);

                    if (!installInfo.DmParams.Silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                    }

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }
                else
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.ErrorInInstalling, Talrelor.Deployment.Properties.Resources.AgilentICF, exitCode);

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }

                Logger.WriteToLog(string.Empty, false);
            }

            if (installInfo.AgilentLCDriverInstallPackage != null && string.IsNullOrEmpty(installInfo.AgilentLCDriverInstallPackage.ProductInstalledVersion))
            {
                output = string.Format(Talrelor.Deployment.Properties.Resources.InstallingProduct, Talrelor.Deployment.Properties.Resources.AgilentICFDriverPackage);

                if (!installInfo.DmParams.Silent)
                {
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                }

                Logger.WriteToLog(output, true, false);

                ilog = Utilities.MsiLogFile("AgilentLC-LCD", "I");

                string installFolder = Path.Combine(Utilities.GetICSInstallDir(), "AgilentLC");
                string command = @"MSIEXEC";
                string args = string.Format("/i \"{0}\" INSTALLDIR=\"{1}\" /L*v+ \"{2}\" /qn",
                    installInfo.AgilentLCDriverInstallPackage.Args, installFolder, ilog);

                exitCode = ProcessUtil.CreateProcess(command, args);

                if (exitCode == 0)
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.CompletedInstallingProduct, Talrelor.Deployment.Properties.Resources.AgilentICFDriverPackage);

                    if (!installInfo.DmParams.Silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                    }

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }
                else
                {
                    output = string.Format(Talrelor.Deployment.Properties.Resources.ErrorInInstalling, Talrelor.Deployment.Properties.Resources.AgilentICFDriverPackage, exitCode);

                    Logger.WriteToLog(output, true, false);
                    Logger.WriteToEmpowerLog(output, true);
                }

                Logger.WriteToLog(string.Empty, false);
            }

            return exitCode;
        }

        /// <summary>
        /// Writes back the ProgramFilesDir value saved before the installs. It was changed only
        /// when neither Empower nor MassLynx is present (notInstalled).
        /// </summary>
        private static void RestoreProgramFilesDir(bool notInstalled, string programFilesDir)
        {
            if (notInstalled)
            {
                RegistryUtil.RegSetValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion", "ProgramFilesDir", programFilesDir);
            }
        }

        public static void PreventDeleteMst(Product product)
        {
            try
            {
                string msiExecPath = Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).FullName, "Installer");

                string mstFile = string.Empty;

                // Matches "/L" followed by four digits in the install arguments. For example,
                // "/L1033" gives the transform file name "1033.mst".
                Regex transformRegex = new Regex(@"/[L]\d{4}");

                Match m = transformRegex.Match(product.Args);

                if (m.Success)
                {
                    string transformToken = m.Groups[0].Value;

                    mstFile = string.Format("{0}.mst", transformToken.Substring(2));
                }

                if (!string.IsNullOrEmpty(mstFile))
                {
                    // The cached transform path is <Windows>\Installer\<ProductCode>\<n>.mst. That
                    // path is the value name removed from the TempPackages key.
                    string toCacheFilePath = Path.Combine(msiExecPath, string.Format("{0}\\{1}", product.ProductCode, mstFile));

                    RegistryUtil.RegDeleteValue("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\TempPackages", toCacheFilePath, SystemInfo.Is64BitOperatingSystem);
                }
            }
            catch (Exception exp)
            {
                Logger.WriteToErrorLog(exp.Message);
            }
        }

        public void InstallJavaRuntime(WizardData installInfo)
        {
            string jreversion = RegistryUtil.RegGetValue("Software\\JavaSoft\\Java Runtime Environment", "CurrentVersion");

            if (string.IsNullOrEmpty(jreversion))
            {
                jreversion = "0.0";
            }

            // The JRE version is compared as a Version. A missing value counts as 0.0, so Java is
            // installed when a product asked for it and the version is below 1.6.
            if (this.InstallJava && new Version(jreversion).CompareTo(new Version(1, 6)) < 0)
            {
                string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (filePath != null)
                {
                    string javaSetup = Path.Combine(filePath, string.Format("DotNetFX\\{0}", "jre-6u24-windows-i586.exe"));

                    if (File.Exists(javaSetup))
                    {
                        string output;

                        output = Talrelor.Deployment.Properties.Resources.LogInstallingJRE;
                        Logger.WriteToLog(output, true, false);

                        output = Talrelor.Deployment.Properties.Resources.InstallingJRE;

                        if (!installInfo.DmParams.Silent)
                        {
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                        }

                        int exitCode = ProcessUtil.CreateProcess(javaSetup, "/s");

                        if (exitCode == 0)
                        {
                            output = Talrelor.Deployment.Properties.Resources.LogInstalledJRE;

                            Logger.WriteToLog(output, true, false);
                        }

                        Logger.WriteToLog(string.Empty, false);
                    }
                }
            }
        }

        //*********************************************************************
        //
        // Repair workflow - this runs the companion setup quietly to complete
        // the ICS configuration.
        //
        //*********************************************************************
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void worker_DoRepairWork(object sender, DoWorkEventArgs e)
        {
            WizardData installInfo = e.Argument as WizardData;

            string version = string.Empty;

            if (Utilities.IsEmpowerInstalled(ref version))
            {
                InitializeResources.SetCulture();
            }

            string output = string.Empty;
            string arguments = string.Empty;
            int repairPercent = 0;
            double max = 0;

            max = 100;

            if (!installInfo.DmParams.Silent)
            {
                this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMaxDelegate, max);
            }
            
            Logger.WriteToLog(string.Empty);

            try
            {
                output = string.Format(Talrelor.Deployment.Properties.Resources.LogAction, "\t"
                                                 , Talrelor.Deployment.Properties.Resources.Repair);

                Logger.WriteToLog(output);
                Logger.WriteToEmpowerLog(output, false);

                if (installInfo.Companion != null && installInfo.Companion.SetupPath != null)
                {
                    if (!installInfo.DmParams.Silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.enableControlDelegate, true);
                    }

                    output = Talrelor.Deployment.Properties.Resources.CompletingICSConfiguration;

                    Logger.WriteToLog(output, true, false);

                    output = Talrelor.Deployment.Properties.Resources.CompletingConfiguration;

                    if (!installInfo.DmParams.Silent)
                    {
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, this.updateProgressMsgDelegate, output);
                    }

                    // The repair runs the companion setup quietly with fixed arguments. A failing exit
                    // code counts as one failure; a missing companion also does and logs a repair
                    // status of 100.
                    arguments = "/s /v\"CHECKSUM=1 WAT_INSTALL_SVC=0 /qn\"";

                    // Run Companion Quietly
                    int exitCode = ProcessUtil.CreateProcess(installInfo.Companion.SetupPath, arguments);

                    // Return code of 3010 is HTTS spec in case Windows reboot after installation as successful install
                    if (exitCode != 0 && exitCode != 3010)
                    {
                        NumberOfFailures = 1;
                    }
                }
                else
                {
                    output = Talrelor.Deployment.Properties.Resources.RepairMissingICI;

                    Logger.WriteToLog(output, true, false);

                    Logger.WriteToEmpowerLog(output, true);

                    Logger.WriteToErrorLog(output);

                    repairPercent = 100;

                    NumberOfFailures = 1;
                }

                string subKey = @"SYSTEM\\CurrentControlSet\\Services\\TalrelorService";

                string valueName = "DependOnService";

                string serviceName = "TalrelorICSCompanionSvc";

                RegistryUtil.RegDbRemoveValueFromMultiString(subKey, valueName, serviceName);
            }
            catch (Exception)
            {
            }

            output = string.Format(Talrelor.Deployment.Properties.Resources.RepairStatus, repairPercent);

            Logger.WriteToLog(string.Empty);
            Logger.WriteToLog(output, true, false);
            Logger.WriteToEmpowerLog(output, true);
            Logger.WriteToLog(string.Empty);
        }

        #region Other functions/methods

        private void UpdateProgressBar()
        {
            // Passes straight through to UpdateProgressBarProc.
            this.UpdateProgressBarProc();
        }

        private void UpdateProgressBarProc()
        {
            try
            {
                if (worker.IsBusy)
                {
                    // The bar animates from its current value toward the accumulated target over
                    // 10 seconds. The timer restarts this every second, so the bar creeps forward
                    // while an installer runs.
                    Duration duration = new Duration(TimeSpan.FromSeconds(10));

                    DoubleAnimation animation = new DoubleAnimation(this.progressMaxValue, duration);

                    this.progressBarStatus.Maximum = 100;
                    this.progressBarStatus.IsIndeterminate = false;
                    progressBarStatus.BeginAnimation(RangeBase.ValueProperty, animation);
                }
            }
            catch (Exception exp)
            {
                Logger.WriteToLog(exp.Message);
            }
        }

        /// <summary>
        /// Shows the general status message, or the repair message for a repair. The Installing,
        /// Repairing or Removing text chosen above is not displayed.
        /// </summary>
        private void ShowStatusMsg()
        {
            string progressText = string.Empty;

            if (((WizardData)(DataContext)).Operation == ACTION.Install)
            {
                progressText = Talrelor.Deployment.Properties.Resources.Installing;
            }
            else if (((WizardData)(DataContext)).Operation == ACTION.Repair)
            {
                progressText = Talrelor.Deployment.Properties.Resources.Repairing;
            }
            else
            {
                progressText = Talrelor.Deployment.Properties.Resources.Removing;
            }

            string status = string.Format(Talrelor.Deployment.Properties.Resources.StatusMessage, Talrelor.Deployment.Properties.Resources.AppName);

            if (((WizardData)(DataContext)).Operation == ACTION.Repair)
            {
                status = Talrelor.Deployment.Properties.Resources.StatusMessageRepair;
            }

            this.textBlockReadyMsg.Text = status;
        }

        private void UpdateProgressMsg(object message)
        {
            UpdateProgressMsgProc(message as string);
        }

        private void UpdateProgressMsgProc(string message)
        {
            this.textBlockStatus.Text = message;
        }

        private void UpdateProgressMax(object max)
        {
            this.UpdateProgressMaxProc((double) max);
        }

        private void UpdateProgressMaxProc(double max)
        {
            try
            {
                // This adds to the target rather than replacing it, so each product's share
                // accumulates. For example, three items of 33 give targets of 33, 66 and 99.
                this.progressMaxValue += max;
            }
            catch (Exception)
            {
            }
        }

        private void EnableStopButton(object enable)
        {
            this.buttonStop.IsEnabled = (bool) enable;
        }

        /// <summary>
        /// Only shows the progress border; false leaves it as it is.
        /// </summary>
        private void EnableControl(object enable)
        {
            if ((bool)enable)
            {
                this.BorderProgress.Visibility = Visibility.Visible;
            }
        }

        private void UpdateProgressList(object productCode, object enable, object task, object error)
        {
            this.UpdateProgressListProc(productCode as string, (bool)enable, (Task)task, (bool)error);
        }

        /// <summary>
        /// Marks the row with the given product code. With enable false the row becomes current
        /// (bold green, status text shown). With enable true it becomes success or failed, greyed,
        /// and the final text moves into Installed Version.
        /// </summary>
        private void UpdateProgressListProc(string productCode, bool enable, Task task, bool error)
        {
            string progressText = string.Empty;
            string finalText = string.Empty;

            if (task == Task.Install)
            {
                progressText = Talrelor.Deployment.Properties.Resources.Installing;
                finalText = Talrelor.Deployment.Properties.Resources.Installed;
            }
            else if (task == Task.Upgrade)
            {
                progressText = Talrelor.Deployment.Properties.Resources.Upgrading;
                finalText = Talrelor.Deployment.Properties.Resources.Upgraded;
            }
            else if (task == Task.Deploy)
            {
                progressText = Talrelor.Deployment.Properties.Resources.Deploy;
                finalText = Talrelor.Deployment.Properties.Resources.Deployed;
            }
            else if (task == Task.DeployEx)
            {
                progressText = Talrelor.Deployment.Properties.Resources.Deploying;
                finalText = Talrelor.Deployment.Properties.Resources.Deployed;
            }
            else 
            {
                progressText = Talrelor.Deployment.Properties.Resources.Removing;
                finalText = Talrelor.Deployment.Properties.Resources.Removed;
            }

            if (error)
            {
                finalText = Talrelor.Deployment.Properties.Resources.Failed;
            }

            try
            {
                if (this.listViewICSStatus.Items.Groups != null)
                {
                    foreach (CollectionViewGroup cvg in this.listViewICSStatus.Items.Groups)
                    {
                        if (cvg.Items != null)
                        {
                            foreach (ProductInfo item in cvg.Items)
                            {
                                if (item.ProductCode == productCode)
                                {
                                    UIElement uie = this.listViewICSStatus.ItemContainerGenerator.ContainerFromItem(item) as UIElement;

                                    if (enable)
                                    {
                                        if (!error)
                                        {
                                            item.Progress = (int) Progress.Current;
                                            item.ProgressImage = "success";
                                        }
                                        else
                                        {
                                            item.Progress = (int)Progress.Failed;
                                            item.ProgressImage = "failed";
                                        }

                                        item.InstalledVersion = finalText;

                                        uie.IsEnabled = false;

                                        ((ListViewItem)uie).FontWeight = FontWeights.Normal;

                                        // Scrolls down 12 units per update so the active row stays
                                        // in view.
                                        Decorator decorator = VisualTreeHelper.GetChild(listViewICSStatus, 0) as Decorator;

                                        ScrollViewer scrollviewer = decorator.Child as ScrollViewer;

                                        double offset = 12;

                                        offset += scrollviewer.VerticalOffset;

                                        scrollviewer.ScrollToVerticalOffset(offset);

                                        GridView gView = this.listViewICSStatus.View as GridView;
                                        gView.Columns[1].Width = this.actualWidthColumn01;
                                        // Widens the column proportionally. For example, a
                                        // captured width of 124 gives 124 / 6.2 * 8 + 60 = 220.
                                        gView.Columns[2].Width = ((this.actualWidthColumn02 / 6.2) * 8) + 60;

                                        if (task == Task.Install)
                                        {
                                            gView.Columns[3].Width = this.actualWidthColumn03;
                                        }
                                        else
                                        {
                                            gView.Columns[3].Width = ((this.actualWidthColumn02 / 6.2) * 8) + 60;
                                        }

                                        break;
                                    }

                                    int length = item.ICS.Length;

                                    GridView gView1 = this.listViewICSStatus.View as GridView;
                                    gView1.Columns[1].Width = (this.actualWidthColumn01/6.2)*8;
                                    gView1.Columns[2].Width = ((this.actualWidthColumn02/6.2)*8) + 60;

                                    if (task == Task.Install)
                                    {
                                        gView1.Columns[3].Width = ((this.actualWidthColumn03/6.2)*8) + 60;
                                    }
                                    else
                                    {
                                        gView1.Columns[2].Width = ((this.actualWidthColumn02/6.2)*8) + 60;
                                        gView1.Columns[3].Width = ((this.actualWidthColumn02/6.2)*8) + 60;
                                    }

                                    item.Progress = (int)Progress.Current;
                                    item.ProgressImage = "current";
                                    
                                    if (task == Task.Install)
                                    {
                                        item.InstalledVersion = progressText;
                                    }
                                    else if (task == Task.Upgrade)
                                    {
                                        item.InstalledVersion = progressText;
                                        item.Version = item.Version;
                                    }
                                    else if (task == Task.DeployEx)
                                    {
                                        item.InstalledVersion = progressText;
                                    }
                                    else 
                                    {
                                        // For a removal, the installed version moves to the
                                        // Version column, so Installed Version can show the
                                        // progress text.
                                        item.Version = item.InstalledVersion;
                                        item.InstalledVersion = progressText;
                                    }
                                    
                                    uie.IsEnabled = false;

                                    Decorator decorator1 = VisualTreeHelper.GetChild(listViewICSStatus, 0) as Decorator;

                                    ScrollViewer scrollviewer1 = decorator1.Child as ScrollViewer;

                                    double offset1 = 12;

                                    offset1 += scrollviewer1.VerticalOffset;
                                    scrollviewer1.ScrollToVerticalOffset(offset1);

                                    ((ListViewItem)uie).Foreground = Brushes.Green;

                                    ((ListViewItem)uie).FontWeight = FontWeights.Bold;

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void buttonStop_Click(object sender, RoutedEventArgs e)
        {
            // Stop only sets a flag after the user confirms. The running installer is never
            // interrupted; the worker checks the flag after each product.
            if (!stopButtonPressed)
            {
                MessageBoxResult msgResult;

                msgResult = MessageBox.Show(Talrelor.Deployment.Properties.Resources.SureToQuit
                                            , Talrelor.Deployment.Properties.Resources.AppName
                                            , MessageBoxButton.YesNo
                                            , MessageBoxImage.Question);

                if (msgResult == MessageBoxResult.Yes)
                {
                    this.stopButtonPressed = true;
                }
            }

            return;
        }

        private void buttonStop_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Arrow;
        }

        private void buttonStop_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Wait;
        }

        private void UpdateWizardData(object data)
        {
            this.UpdateWizardDataProc(data);
        }

        private void UpdateWizardDataProc(object data)
        {
            ((WizardData)(DataContext)).Restart = ((WizardData)data).Restart;
            ((WizardData)(DataContext)).RunAutoLoader = ((WizardData)data).RunAutoLoader;
            ((WizardData)(DataContext)).LaunchAutoLoader = ((WizardData)data).RunAutoLoader;
            // Copies the worker's results back to the page's WizardData on the UI thread.
            this.RebootRequired = ((WizardData)data).Restart;
        }
        #endregion

        #region Properties
        public int NumberOfFailures { get; set; }

        public bool RunAutoLoader { get; set; }

        public bool RebootRequired { get; set; }

        public ObservableCollection<ProductInfo> ProductStatusDataSource
        {
            get { return this._productStatusDataSource; }
        }

        public bool InstallJava { get; set; }

        #endregion
    }
}
