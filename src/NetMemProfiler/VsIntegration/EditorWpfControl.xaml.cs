/*
 * Hosts the profiler main view inside a WPF editor control and keeps its docking layout between
 * sessions. On first load it restores the layout from a saved XML file and locks the panels. The
 * host must call NotifyClosing so the layout and the grid and dock-manager layouts are written
 * back.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Markup;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// Editor for memory profiler sessions in Visual Studio.
    /// </summary>
    public partial class EditorWpfControl
    {
        public EditorWpfControl()
        {
            InitializeComponent();
            // Restoring waits for Loaded rather than running in the constructor.
            this.Loaded += EditorWpfControl_Loaded;
        }

        private void EditorWpfControl_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF can raise Loaded more than once, so the handler detaches itself and the layout
            // is restored only on the first load.
            this.Loaded -= EditorWpfControl_Loaded;
            RestoreLayout();
        }

        internal void NotifyClosing()
        {
            SaveLayout();
        }

        internal GaltaVan.NetMemProfiler.Views.ProfilerMainViewControl MainViewControl
        {
            get
            {
                return this.mainViewControl;
            }
        }

        private void RestoreLayout()
        {
            // Folders are tried in order; the first that holds the layout file wins and the loop
            // stops.
            foreach (string appDataFolder in GaltaVan.Profiler.ProfilerFolders.LocalApplicationDataFolders)
            {
                try
                {
                    string path = Path.Combine(appDataFolder, "DevEnvDockWindowsLayout2.xml");
                    if (File.Exists(path))
                    {
                        this.layoutManager.RestoreLayoutFromXml(path);
                        // After a successful restore the main panel is locked against dragging,
                        // floating, maximizing, minimizing, renaming and hiding. The tasks panel
                        // gets the same locks except hiding, so it can still be hidden.
                        this.mainPanel.AllowDrag = false;
                        this.mainPanel.AllowFloat = false;
                        this.mainPanel.AllowMaximize = false;
                        this.mainPanel.AllowMinimize = false;
                        this.mainPanel.AllowRename = false;
                        this.mainPanel.AllowHide = false;
                        this.tasksPanel.AllowDrag = false;
                        this.tasksPanel.AllowFloat = false;
                        this.tasksPanel.AllowMaximize = false;
                        this.tasksPanel.AllowMinimize = false;
                        this.tasksPanel.AllowRename = false;
                        break;
                    }
                }
                catch (Exception x)
                {
                    // Only exceptions that IsFatalException flags propagate; any other failure
                    // falls through to the next folder.
                    if( GaltaVan.Diagnostics.ExceptionManager.IsFatalException(x))
                        throw;
                }

            }
        }

        private void SaveLayout()
        {
            // Saving always targets the single LocalApplicationDataFolder, while restoring
            // searches several folders.
            string path = Path.Combine(GaltaVan.Profiler.ProfilerFolders.LocalApplicationDataFolder, "DevEnvDockWindowsLayout2.xml");
            path = GaltaVan.IO.FileUtilities.ValidateFilePath(path, true);
            // An empty or null result from ValidateFilePath skips only the dock layout file, and
            // any failure while writing it is swallowed.
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    this.layoutManager.SaveLayoutToXml(path);
                }
                catch (Exception)
                {
                    // Nothing to do...
                }
            }

            // These layouts are saved even when the dock layout file was skipped or failed to
            // save.
            GaltaVan.NetMemProfiler.WpfControls.GridControlEx.SaveAllLayouts();
            GaltaVan.NetMemProfiler.WpfControls.DockLayoutManagerEx.SaveAllLayouts();
        }
    }
}
