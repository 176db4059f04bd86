/*
 * Shows read-only release notes in a wizard page and sends the user on to a follow-on page chosen
 * by the operation. The shared WizardData object is the page's DataContext. Its LastSource holds
 * the previous page's layout, which is cloned into bordervisual so a slide animation can play from
 * it. Each page this page moves on to has its Return hooked to wizardPage_Return, so a later
 * page's result comes back through this page's own OnReturn. Cancel and Finish end the wizard here
 * with Canceled or Finished.
 */
namespace Talrelor.Deployment
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using System.Windows.Navigation;
    using System.Diagnostics;
 
    public partial class ReleaseNotesPage : PageFunction<WizardResult>
    {
        public ReleaseNotesPage(WizardData wizardData)
        {
            InitializeComponent();

            // Any failure while cloning LastSource or finding the storyboard, such as a null
            // source or a missing resource, is only written to the console, so the page still
            // opens without its slide-in.
            try
            {
                this.bordervisual.Child = Utilities.CloneFrameworkElement(wizardData.LastSource);
                Storyboard storyboard = (Storyboard)this.FindResource("slideLeftToRight");
                this.LayoutRoot.BeginStoryboard(storyboard);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            this.richTextBoxReleaseNotes.IsReadOnly = true;
            this.DataContext = wizardData;
            this.Loaded += new RoutedEventHandler(ReleaseNotesPage_Loaded);
        }

        private void ReleaseNotesPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Back has brought this page in again: the handler added on Next has played its
            // animation, and Next adds it anew.
            if (this.NavigationService != null)
            {
                this.NavigationService.Navigating -= new NavigatingCancelEventHandler(NavigationService_Navigating);
            }
        }

        /// <summary>
        /// Runs on every navigation of the shared NavigationService while it is attached, not only
        /// on this page's own. On Back it clones whatever LastSource holds at that moment and plays
        /// slideRightToLeft; any other mode plays Storyboard2.
        /// </summary>
        private void NavigationService_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            try
            {
                if (e.NavigationMode == NavigationMode.Back)
                {
                    this.bordervisual.Child = Utilities.CloneFrameworkElement(((WizardData)this.DataContext).LastSource);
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

        void nextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Drops the clone of the previous page, then records this page's LayoutRoot2 as
                // LastSource for the page being opened to read.
                this.bordervisual.Child = null;
                ((WizardData)this.DataContext).LastSource = this.LayoutRoot2;
                // The Navigating handler is attached to the shared NavigationService just before
                // leaving, so this page animates its own exit or its return via Back; Loaded
                // removes it once the page is back.
                if (((WizardData)this.DataContext).Operation == ACTION.Repair)
                {
                    ReadyToInstallPage readyToInstall = new ReadyToInstallPage((WizardData)this.DataContext);
                    readyToInstall.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);
                    if (this.NavigationService != null)
                    {
                        this.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
                        this.NavigationService.Navigate(readyToInstall);
                    }
                }
                else if (((WizardData)this.DataContext).Operation == ACTION.Install)
                {
                    LicensePage licensePage = new LicensePage((WizardData)this.DataContext);
                    licensePage.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);
                    if (this.NavigationService != null)
                    {
                        this.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
                        this.NavigationService.Navigate(licensePage);
                    }
                }
                else
                {
                    SelectionPage selectionPage = new SelectionPage((WizardData)this.DataContext);
                    selectionPage.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);
                    if (this.NavigationService != null)
                    {
                        this.NavigationService.Navigating += new NavigatingCancelEventHandler(NavigationService_Navigating);
                        this.NavigationService.Navigate(selectionPage);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is written to the event log as the stack trace with id 100, and the
                // user stays on this page.
                Logger.EventLogWriteEntry(ex.StackTrace, EventLogEntryType.Error, 100);
            }
        }

        /// <summary>
        /// LastSource is set before GoBack so that a Navigating handler reacting to Back, like the
        /// one above, slides from this page's layout.
        /// </summary>
        void backButton_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)this.DataContext).LastSource = this.LayoutRoot2;
            this.NavigationService.GoBack();
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show(Talrelor.Deployment.Properties.Resources.ExitSetupMessage, Talrelor.Deployment.Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Answering No keeps the page open and clears IsCancel, so the Escape key no longer
            // clicks this button.
            if (messageBoxResult == MessageBoxResult.No)
            {
                this.buttonCancel.IsCancel = false;

                return;
            }

            OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Canceled));
        }

        void finishButton_Click(object sender, RoutedEventArgs e)
        {
            OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Finished));
        }

        /// <summary>
        /// Next is enabled only while the release-notes checkbox is checked; unchecking it disables
        /// Next again.
        /// </summary>
        void checkBoxReleaseNotes_Checked(object sender, RoutedEventArgs e)
        {
            this.buttonNext.IsEnabled = true;
        }

        void checkBoxReleaseNotes_Unchecked(object sender, RoutedEventArgs e)
        {
            this.buttonNext.IsEnabled = false;
        }

        /// <summary>
        /// A result from any later page is passed back through this page's OnReturn, so it travels
        /// up the chain of PageFunctions to the caller listening on this page.
        /// </summary>
        public void wizardPage_Return(object sender, ReturnEventArgs<WizardResult> e)
        {
            OnReturn(e);
        }
    }
}
