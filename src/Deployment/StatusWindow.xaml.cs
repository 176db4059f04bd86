using System.Windows;

namespace Talrelor.Deployment
{
    /// <summary>
    /// A message with optional Yes and No buttons; YesNo tells which one closed it.
    /// </summary>
    public partial class StatusWindow : Window
    {
        public StatusWindow()
        {
            InitializeComponent();
        }

        public bool YesNo { get; private set; }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            this.YesNo = true;
            this.Close();
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            this.YesNo = false;
            this.Close();
        }
    }
}
