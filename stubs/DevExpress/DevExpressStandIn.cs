// Stand-in for the DevExpress WPF bars and docking controls, which no package registry serves.
// It holds only the members this project uses: a dock layout manager whose panels' names and
// Allow flags are saved to and restored from XML, and the bar items the session editor declares.
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Linq;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/bars", "DevExpress.Xpf.Bars")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/docking", "DevExpress.Xpf.Docking")]

namespace DevExpress.Xpf.Bars
{
    public class BarItem
    {
        public object Content { get; set; }
    }

    public class BarButtonItem : BarItem
    {
    }

    public class BarCheckItem : BarItem
    {
        public bool IsChecked { get; set; }
    }

    public class BarSubItem : BarItem
    {
    }
}

namespace DevExpress.Xpf.Docking
{
    public class LayoutPanel : ContentControl
    {
        public bool AllowDrag { get; set; } = true;
        public bool AllowFloat { get; set; } = true;
        public bool AllowMaximize { get; set; } = true;
        public bool AllowMinimize { get; set; } = true;
        public bool AllowRename { get; set; } = true;
        public bool AllowHide { get; set; } = true;
    }

    public class LayoutGroup : StackPanel
    {
    }

    public class DockLayoutManager : ContentControl
    {
        public LayoutGroup LayoutRoot
        {
            get { return (LayoutGroup)Content; }
            set { Content = value; }
        }

        /// <summary>
        /// Writes each panel's name and Allow flags, in layout order.
        /// </summary>
        public void SaveLayoutToXml(string path)
        {
            new XElement("Layout", Panels().Select(p => new XElement("Panel",
                new XAttribute("Name", p.Name),
                new XAttribute("AllowDrag", p.AllowDrag),
                new XAttribute("AllowFloat", p.AllowFloat),
                new XAttribute("AllowMaximize", p.AllowMaximize),
                new XAttribute("AllowMinimize", p.AllowMinimize),
                new XAttribute("AllowRename", p.AllowRename),
                new XAttribute("AllowHide", p.AllowHide)))).Save(path);
        }

        /// <summary>
        /// Applies the saved flags to the panels of the same name; unknown names are skipped.
        /// </summary>
        public void RestoreLayoutFromXml(string path)
        {
            foreach (XElement saved in XElement.Load(path).Elements("Panel"))
            {
                LayoutPanel p = Panels().FirstOrDefault(panel => panel.Name == (string)saved.Attribute("Name"));
                if (p == null)
                    continue;
                p.AllowDrag = (bool)saved.Attribute("AllowDrag");
                p.AllowFloat = (bool)saved.Attribute("AllowFloat");
                p.AllowMaximize = (bool)saved.Attribute("AllowMaximize");
                p.AllowMinimize = (bool)saved.Attribute("AllowMinimize");
                p.AllowRename = (bool)saved.Attribute("AllowRename");
                p.AllowHide = (bool)saved.Attribute("AllowHide");
            }
        }

        private System.Collections.Generic.IEnumerable<LayoutPanel> Panels()
        {
            return LayoutRoot == null ? Enumerable.Empty<LayoutPanel>() : LayoutRoot.Children.OfType<LayoutPanel>();
        }
    }
}
