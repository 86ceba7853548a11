namespace GaltaVan.NetMemProfiler.Views
{
    /// <summary>
    /// Shows a session document: its title, state and collected snapshots.
    /// </summary>
    public partial class ProfilerMainViewControl
    {
        public ProfilerMainViewControl()
        {
            InitializeComponent();
        }
    }
}
