/*
 * Code-behind for the about window; constructing it loads its XAML layout.
 */
using System.Windows;

namespace DimIQ
{
    public partial class AboutView : Window
    {
        public AboutView() => InitializeComponent();
    }
}
