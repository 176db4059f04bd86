/*
 * A page function in the removal wizard that keeps the shared WizardData as its DataContext,
 * writes the user's choice into it on Next, then opens SelectionPage and relays that page's Return
 * through its own OnReturn. A Finished or Canceled result from any later page therefore reaches
 * whoever handles this page's Return. Cancel asks for confirmation first.
 */
namespace Talrelor.Deployment
{
    using System.Windows;
    using System.Windows.Navigation;

    /// <summary>
    /// Chooses the removal type: typical removes every installed product (all are selected),
    /// custom leaves the choice to the selection page, which comes next either way.
    /// </summary>
    public partial class SetupTypePage : PageFunction<WizardResult>
    {
        public SetupTypePage(WizardData wizardData)
        {
            InitializeComponent();
            this.labelTitle.Content = wizardData.MediaLabel;
            this.labelOption.Content = Properties.Resources.RemovalOption;
            this.radioButtonTypical.Content = Properties.Resources.RemoveAllICS;
            this.radioButtonCustom.Content = Properties.Resources.RemoveCustom;
            // Restores the choice a previous Next stored, so returning to this page shows it
            // again.
            this.radioButtonCustom.IsChecked = wizardData.SetupTypeCustom;
            this.DataContext = wizardData;
        }

        void nextButton_Click(object sender, RoutedEventArgs e)
        {
            WizardData wizardData = (WizardData)this.DataContext;
            wizardData.LastSource = this.LayoutRoot2;
            // IsChecked is a nullable bool; comparing with true counts an unset button as typical.
            wizardData.SetupTypeCustom = this.radioButtonCustom.IsChecked == true;

            if (!wizardData.SetupTypeCustom)
            {
                // Typical marks both the Product objects and the bound rows, which are separate
                // objects, so the selection page shows them all ticked.
                foreach (Product product in wizardData.ICSRemovableList.Values)
                {
                    product.Selected = true;
                }

                foreach (ProductInfo info in wizardData.InstalledProductDataSource)
                {
                    info.Select = true;
                }

                // With nothing installed to remove, Next stays off on the selection page; custom
                // leaves this flag as it was.
                wizardData.IsNextEnabled = wizardData.ICSRemovableList.Count > 0;
            }

            SelectionPage selectionPage = new SelectionPage(wizardData);
            selectionPage.Return += new ReturnEventHandler<WizardResult>(wizardPage_Return);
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
                // After No, the button stops answering the Escape key.
                this.buttonCancel.IsCancel = false;
                return;
            }

            OnReturn(new ReturnEventArgs<WizardResult>(WizardResult.Canceled));
        }

        public void wizardPage_Return(object sender, ReturnEventArgs<WizardResult> e)
        {
            OnReturn(e);
        }
    }
}
