using System.Windows;
using System.Windows.Controls;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    public partial class ProjectEditorControl : UserControl
    {
        public ProjectEditorControl()
        {
            // Loads the XAML; the control itself is empty and gets its content through the
            // DataContext set by the pane.
            this.InitializeComponent();
        }
    }
}
