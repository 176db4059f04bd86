using System.Windows.Navigation;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Hosts the wizard pages. It builds the WizardData from the medium and the registry and
    /// starts OptionPage; when the pages return, it closes with WizardData set on Finished and
    /// left null on Canceled.
    /// </summary>
    public partial class WizardWindow : NavigationWindow
    {
        public WizardWindow()
        {
            InitializeComponent();
            this.Title = Properties.Resources.AppName;

            WizardLauncher launcher = new WizardLauncher(new WizardData(App.dmParams), this);
            this.Navigate(launcher);
        }

        public WizardData WizardData { get; private set; }

        private void wizard_Return(WizardResult result, WizardData data)
        {
            if (result == WizardResult.Finished)
            {
                this.WizardData = data;
            }

            if (this.DialogResult == null)
            {
                this.DialogResult = (result == WizardResult.Finished);
            }
        }

        /// <summary>
        /// The first page function: it opens OptionPage, whose Return (handed on by every later
        /// page) must be handled by the page function that navigated to it, not by the window.
        /// </summary>
        private class WizardLauncher : PageFunction<WizardResult>
        {
            private readonly WizardData wizardData;
            private readonly WizardWindow window;

            public WizardLauncher(WizardData wizardData, WizardWindow window)
            {
                this.wizardData = wizardData;
                this.window = window;
                this.KeepAlive = true;
            }

            protected override void Start()
            {
                base.Start();

                OptionPage page = new OptionPage(this.wizardData);
                page.Return += new ReturnEventHandler<WizardResult>(this.wizardPage_Return);
                this.NavigationService.Navigate(page);
            }

            public void wizardPage_Return(object sender, ReturnEventArgs<WizardResult> e)
            {
                this.window.wizard_Return(e.Result, this.wizardData);
            }
        }
    }
}
