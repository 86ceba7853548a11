using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Linq;

namespace GaltaVan.NetMemProfiler.WpfControls
{
    /// <summary>
    /// A data grid that can save its columns' headers and widths to its layout file.
    /// </summary>
    public class GridControlEx : DataGrid
    {
        private static readonly List<WeakReference<GridControlEx>> instances = new List<WeakReference<GridControlEx>>();

        public GridControlEx()
        {
            lock (instances)
            {
                instances.Add(new WeakReference<GridControlEx>(this));
            }
        }

        /// <summary>
        /// Where the layout is saved; nothing is saved while it is empty.
        /// </summary>
        public string LayoutFile { get; set; }

        /// <summary>
        /// Saves the layout of every live grid that has a layout file; a file that cannot be
        /// written is skipped.
        /// </summary>
        public static void SaveAllLayouts()
        {
            List<GridControlEx> grids = new List<GridControlEx>();
            lock (instances)
            {
                instances.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (WeakReference<GridControlEx> r in instances)
                {
                    if (r.TryGetTarget(out GridControlEx grid) && !string.IsNullOrEmpty(grid.LayoutFile))
                        grids.Add(grid);
                }
            }

            foreach (GridControlEx grid in grids)
            {
                try
                {
                    new XElement("Layout", grid.Columns.Select(c => new XElement("Column",
                        new XAttribute("Header", Convert.ToString(c.Header) ?? ""),
                        new XAttribute("Width", c.ActualWidth)))).Save(grid.LayoutFile);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
