using System.Windows;
using System.Windows.Controls;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    public partial class ProjectEditorControl : UserControl
    {
        public ProjectEditorControl()
        {
            // Loads the XAML: the project's name, start and symbol setting, bound to the
            // DataContext set by the pane.
            this.InitializeComponent();
        }
    }
}
