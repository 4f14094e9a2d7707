/*
 * Fills a modal confirmation dialog from the constructor's message, optional detail text and owner
 * window; the Yes handler ends the dialog with a true result.
 */
using System.Windows;

namespace DimIQ.Windows
{
    /// <summary>Asks the user to confirm; ShowDialog gives true for Yes.</summary>
    public partial class ConfirmationView : Window
    {
        public ConfirmationView(string message, string detail, Window owner)
        {
            InitializeComponent();
            MessageText.Text = message;
            DetailText.Text = detail;
            // A null or empty detail collapses its text block.
            DetailText.Visibility = string.IsNullOrEmpty(detail) ? Visibility.Collapsed : Visibility.Visible;
            Owner = owner;
        }

        private void Yes_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}
