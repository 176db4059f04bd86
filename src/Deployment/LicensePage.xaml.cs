/*
 * A wizard page that shares one WizardData with the other pages through DataContext. It sends the
 * user on to the selection page and hands that page's result back to its own caller. A cancel from
 * this page ends the chain with Canceled.
 */
namespace Talrelor.Deployment
{
    using System.Windows;
    using System.Windows.Navigation;

    /// <summary>
    /// Shows the license agreement on the install path; Next, enabled only while the agreement is
    /// accepted, goes on to the selection page.
    /// </summary>
    public partial class LicensePage : PageFunction<WizardResult>
    {
        public LicensePage(WizardData wizardData)
        {
            InitializeComponent();
            this.labelTitle.Content = Properties.Resources.SoftwareLicenseAgreement;
            this.textBoxLicense.Text = Properties.Resources.TalrelorSoftwareLicenseAgreement;
            this.checkBoxAccept.Content = Properties.Resources.I_TalrelorSoftwareLicenseAgreement;
            this.DataContext = wizardData;
        }

        void checkBoxAccept_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate box counts as not accepted.
            this.buttonNext.IsEnabled = this.checkBoxAccept.IsChecked == true;
        }

        void nextButton_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)this.DataContext).LastSource = this.LayoutRoot2;
            SelectionPage selectionPage = new SelectionPage((WizardData)this.DataContext);
            // The handler is attached before navigating, so whatever the later pages return
            // reaches wizardPage_Return and is passed back up.
            selectionPage.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);
            // When the page is not hosted in a navigator, Next does nothing.
            if (this.NavigationService != null)
            {
                this.NavigationService.Navigate(selectionPage);
            }
        }

        void backButton_Click(object sender, RoutedEventArgs e)
        {
            ((WizardData)this.DataContext).LastSource = this.LayoutRoot2;
            this.NavigationService.GoBack();
        }

        void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Properties.Resources.ExitSetupMessage, Properties.Resources.AppName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                // On No the page stays open, and Cancel no longer acts as the Escape-key button.
                this.buttonCancel.IsCancel = false;
                return;
            }

            OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Canceled));
        }

        public void wizardPage_Return(object sender, ReturnEventArgs<WizardResult> e)
        {
            // Passes the result on unchanged, so the page that opened this one receives it.
            OnReturn(e);
        }
    }
}
