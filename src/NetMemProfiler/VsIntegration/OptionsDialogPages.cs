using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Shell;

using GaltaVan.Profiler;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// Profiling level page of the profiler's options and property pages. The core holds no
    /// profiling level setting, so the page has none.
    /// </summary>
    [Guid("29931C50-0AC0-45D5-9716-C7945C31777F")]
    [ComVisible(true)]
    public class ProfilingLevelOptionsDialogPage : DialogPage
    {
    }

    /// <summary>
    /// Instance tracking page of the profiler's options and property pages. The core holds no
    /// instance tracking setting, so the page has none.
    /// </summary>
    [Guid("425CCE8A-5398-4C20-82AC-45A20CFF0993")]
    [ComVisible(true)]
    public class InstanceTrackingOptionsDialogPage : DialogPage
    {
    }

    /// <summary>
    /// General page of the profiler's options and property pages: the default symbol loading of
    /// new sessions. The value lives in DefaultSettings; the page only shows it and stores it
    /// with the Visual Studio settings.
    /// </summary>
    [Guid("59D3FBB5-51DC-4C82-B1ED-0EB5A7CC3918")]
    [ComVisible(true)]
    public class GeneralOptionsDialogPage : DialogPage
    {
        [Category("Symbols")]
        [DisplayName("Load symbols")]
        [Description("Whether sessions started without a profiler project load symbol files for the profiled processes.")]
        public SymbolLoad LoadSymbols
        {
            get { return DefaultSettings.LoadSymbols; }
            set { DefaultSettings.LoadSymbols = value; }
        }
    }

    /// <summary>
    /// Launch page of the profiler's options and property pages. The core holds no launch
    /// setting, so the page has none.
    /// </summary>
    [Guid("A57D1FBA-F27F-41D6-BA62-B3044A5DAF10")]
    [ComVisible(true)]
    public class LaunchOptionsDialogPage : DialogPage
    {
    }

    /// <summary>
    /// Call stack page of the profiler's options and property pages. The core holds no call stack
    /// setting, so the page has none.
    /// </summary>
    [Guid("1E69AC01-C023-4556-9EC2-DE82D110932B")]
    [ComVisible(true)]
    public class CallStackSettingsDialogPage : DialogPage
    {
    }
}
