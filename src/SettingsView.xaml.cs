/*
 * Code-behind for the settings window; constructing it loads its XAML layout.
 */
using System.Windows;

namespace DimIQ
{
    public partial class SettingsView : Window
    {
        public SettingsView() => InitializeComponent();
    }
}
