using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Talrelor.Deployment
{
    /// <summary>
    /// Lets the user pick which of the selected mass spectrometer products is the default;
    /// SelectedProduct stays null when the window is cancelled.
    /// </summary>
    public partial class MassSpectrometerSelectionWindow : Window
    {
        public MassSpectrometerSelectionWindow(ArrayList products)
        {
            InitializeComponent();
            this.listBoxProducts.ItemsSource = products;
        }

        public Product SelectedProduct { get; private set; }

        private void listBoxProducts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.buttonOK.IsEnabled = this.listBoxProducts.SelectedItem != null;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            this.SelectedProduct = this.listBoxProducts.SelectedItem as Product;
            this.Close();
        }
    }
}
