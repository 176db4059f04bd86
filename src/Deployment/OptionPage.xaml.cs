/*
 * Drives the wizard step where the user picks install, repair or remove, then passes control to
 * the next page and hands that page's result back up. The shared WizardData is the data context,
 * and its LastSource holds the previous page's layout; the constructor plays a slide-in animation
 * over a clone of it. Loaded enables only the choices the data supports. Each choice button
 * records the operation and calls DoNext, which stores this page's layout as LastSource,
 * subscribes to Navigating so the leaving and returning animations play, and navigates. Cancel and
 * Finish end the wizard by returning a result.
 */
namespace Talrelor.Deployment
{
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Sockets;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Navigation;
    using System.Runtime.Remoting;

    /// <summary>
    /// OptionPage.xaml 的交互逻辑
    /// </summary>
    public partial class OptionPage : System.Windows.Navigation.PageFunction<WizardResult>
    {
        public bool Custom = false;        //false=general install true=Custom features only install

        public OptionPage(WizardData wizardData)
        {
            InitializeComponent();

            //Catch Cloned object has saved on UI stack
            try
            {
                //Cloned object has saved on UI Stack
                bordervisual.Child = Utilities.CloneFrameworkElement(wizardData.LastSource);

                //Setting STORYBOARD AS RESOURCE 
                Storyboard story1 = (Storyboard)this.FindResource("slideLeftToRight");
                // Any failure while cloning or starting the animation is only written to the
                // console, so the page still gets its data context and Loaded handler below.
                LayoutRoot.BeginStoryboard(story1);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex);
            }

            //Setting Context panel
            this.DataContext = wizardData;
            this.Loaded += new RoutedEventHandler(OptionPage_Loaded);
            this.ShowsNavigationUI = false;
        }

        void NavigationService_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                // Going back restores a fresh clone of whatever LastSource holds and slides it
                // right to left; any forward navigation plays Storyboard2 instead.
                if (e.NavigationMode == NavigationMode.Back)
                {
                    //Restore Object from the UI Stack
                    bordervisual.Child = Utilities.CloneFrameworkElement(((WizardData)this.DataContext).LastSource);
                    Storyboard story1 = (Storyboard)FindResource("slideRightToLeft");
                    BeginStoryboard(story1);
                }
                else
                {
                    Storyboard story1 = (Storyboard)FindResource("Storyboard2");
                    BeginStoryboard(story1);
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        void OptionPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Back has brought this page in again: the handler added when leaving forward has
            // played its animation, and the next choice adds it anew.
            if (this.NavigationService != null)
            {
                // A new delegate for the same instance method compares equal to the one added in
                // DoNext, so this removes it; with none attached the removal does nothing.
                this.NavigationService.Navigating -= new NavigatingCancelEventHandler(NavigationService_Navigating);
            }

            if (((WizardData)this.DataContext).ICSRemovableList.Count < 1)
            {    
                buttonRemove.IsEnabled = false;
            }
            // The short-circuit test checks Companion for null before reading SetupPath, so a
            // missing companion or an empty path both disable Repair.
            if (((WizardData)this.DataContext).Companion == null || string.IsNullOrEmpty(((WizardData)this.DataContext).Companion.SetupPath))
            {
                buttonRepair.IsEnabled = false;
            }
            if (((WizardData)this.DataContext).ProductDataSource.Count < 1)
            {
                buttonInstall.IsEnabled = false;
            }
        }

        /// <summary>
        /// Clears the cloned picture and records LayoutRoot2 before navigating, so the page opened
        /// next finds this page's layout in LastSource.
        /// </summary>
        void DoNext()
        {
            //Clean animation
            bordervisual.Child = null;
            ((WizardData)this.DataContext).LastSource = LayoutRoot2;

            // Repair goes to ReadyToInstallPage, Install to ReleaseNotesPage, and any other
            // operation, which from the buttons here is Remove, to SetupTypePage; each page's
            // Return is forwarded by wizardPage_Return.
            if (((WizardData)this.DataContext).Operation == ACTION.Repair)
            {
                ((WizardData)this.DataContext).MediaLabel = string.Format(Properties.Resources.MaintenanceModeLabel, Properties.Resources.TalrelorInstrumentDrivers);
                ReadyToInstallPage page = new ReadyToInstallPage((WizardData)this.DataContext);
                page.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);

                // Without a navigation service the page is built but never shown and no handler is
                // attached.
                if (this.NavigationService != null)
                {
                    this.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
                    this.NavigationService.Navigate(page);
                }
            }
            else if (((WizardData)this.DataContext).Operation == ACTION.Install)
            {
                ReleaseNotesPage page = new ReleaseNotesPage((WizardData)this.DataContext);
                page.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);

                if (this.NavigationService != null)
                {
                    this.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
                    this.NavigationService.Navigate(page);
                }
            }
            else
            {
                //This should only be available if in maintence mode
                SetupTypePage page = new SetupTypePage((WizardData)this.DataContext);
                page.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);

                if (this.NavigationService != null)
                {
                    this.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
                    this.NavigationService.Navigate(page);
                }
            }
        }

        void installButton_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)this.DataContext).Operation = ACTION.Install;
            DoNext();
        }

        void removeButton_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)this.DataContext).Operation = ACTION.Remove;

            ((WizardData)this.DataContext).MediaLabel = string.Format(Properties.Resources.MaintenanceModeLabel, Properties.Resources.TalrelorInstrumentDrivers);
            // Remove sets the maintenance label here, while Repair gets the same label inside
            // DoNext and Install leaves it unchanged.
            DoNext();
        }

        void buttonRepair_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)this.DataContext).Operation = ACTION.Repair;
            DoNext();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result
             = MessageBox.Show(
                Properties.Resources.ExitSetupMessage,
                Properties.Resources.AppName,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Clearing IsCancel stops the Escape key from pressing this button afterwards; only
            // Yes ends the wizard with Canceled.
            if (result == MessageBoxResult.No)
            {
                this.buttonCancel.IsCancel = false;
                return;
            }
            this.OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Canceled));
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)this.DataContext).LastSource = LayoutRoot2;
            // Unlike DoNext, this assumes a navigation service is present.
            this.NavigationService.GoBack();
        }

        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            this.OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Finished));
        }

        public void wizardPage_Return(object sender, ReturnEventArgs<WizardResult> e)
        {
            // Passing the child's result on through OnReturn lets Canceled or Finished from a
            // later page end this page function too.
            OnReturn(e);
        }
    }
}
