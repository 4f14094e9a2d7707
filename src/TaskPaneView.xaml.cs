/*
 * Code-behind of a WPF user control whose constructor only loads its XAML.
 */
using System.Windows.Controls;

namespace DimIQ
{
    public partial class TaskPaneView : UserControl
    {
        public TaskPaneView() => InitializeComponent();
    }
}
