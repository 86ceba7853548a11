using System;
using System.Collections.Generic;
using System.IO;
using DevExpress.Xpf.Docking;

namespace GaltaVan.NetMemProfiler.WpfControls
{
    /// <summary>
    /// A dock layout manager that can save its layout to its layout file.
    /// </summary>
    public class DockLayoutManagerEx : DockLayoutManager
    {
        private static readonly List<WeakReference<DockLayoutManagerEx>> instances = new List<WeakReference<DockLayoutManagerEx>>();

        public DockLayoutManagerEx()
        {
            lock (instances)
            {
                instances.Add(new WeakReference<DockLayoutManagerEx>(this));
            }
        }

        /// <summary>
        /// Where the layout is saved; nothing is saved while it is empty.
        /// </summary>
        public string LayoutFile { get; set; }

        /// <summary>
        /// Saves the layout of every live manager that has a layout file; a file that cannot be
        /// written is skipped.
        /// </summary>
        public static void SaveAllLayouts()
        {
            List<DockLayoutManagerEx> managers = new List<DockLayoutManagerEx>();
            lock (instances)
            {
                instances.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (WeakReference<DockLayoutManagerEx> r in instances)
                {
                    if (r.TryGetTarget(out DockLayoutManagerEx manager) && !string.IsNullOrEmpty(manager.LayoutFile))
                        managers.Add(manager);
                }
            }

            foreach (DockLayoutManagerEx manager in managers)
            {
                try
                {
                    manager.SaveLayoutToXml(manager.LayoutFile);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
