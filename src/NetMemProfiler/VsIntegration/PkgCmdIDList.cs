/*
 * Holds, as constants of one class, the numeric ids the package's commands are known by, grouped
 * roughly by where they appear: the project context and start menus, snapshot collection, class
 * views and display modes, project files, call stacks, duplicate analysis and test runs. The shell
 * passes a command id back as an unsigned nCmdID, so the constants declared as int need a cast
 * before being compared with it, while the uint ones compare directly. The class has no state and
 * no code, only values.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;


using System.Diagnostics.CodeAnalysis;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// Global id's for commands used in the package.
    /// </summary>
    class PkgCmdIDList
    {
        // Elements in project context menu
        public const int IDC_START_PROJECT = 0x2000;
        /// <summary>
        /// The selected-project variants sit in a 0x2100 block of their own, apart from
        /// IDC_START_PROJECT at 0x2000; the web project variant follows at 0x2101.
        /// </summary>
        public const int IDC_START_SELECTED_PROJECT = 0x2100;
        public const int IDC_START_SELECTED_WEBPROJECT = 0x2101;

        /// <summary>
        /// The debug commands take 0x2086 to 0x2088. That places them between IDC_MANAGE_FILTERS
        /// (0x2085) and IDC_CANCEL_ANALYSIS (0x2089), so numeric order does not follow menu
        /// grouping.
        /// </summary>
        public const int IDC_DEBUG_PROJECT = 0x2086;
        public const int IDC_DEBUG_SELECTED_PROJECT = 0x2087;
        public const int IDC_DEBUG_SELECTED_WEBPROJECT = 0x2088;

        // Elements in project start menu
        public const uint IDC_START_EXE = 0x2002;
        public const uint IDC_START_ASPNET = 0x2003;
        public const uint IDC_START_SERVICE = 0x2004;

        public const uint IDC_STOP = 0x2005;

        #region Collect-related commands
        public const int IDC_COLLECT = 0x2006;
        public const int IDC_COLLECT_GEN0 = 0x2007;
        #endregion

        /// <summary>
        /// 0x2100 + 8 is folded at compile time to 0x2108. That lands in the block that starts with
        /// IDC_START_SELECTED_PROJECT, not next to the collect commands at 0x2006 and 0x2007.
        /// </summary>
        public const uint IDC_RENAMESNAPSHOT = 0x2100 + 8;

        #region Instance/show leaks related commands
        public const uint IDC_INSTANCECOLLECTIONRULES = 0x2009;
        public const uint IDC_SHOW_MEMLEAKS = 0x200a;
        #endregion

        public const uint IDC_CLASSFILTER = 0x200b;
        public const uint IDC_CLASSVIEW = 0x200c;
        /// <summary>
        /// Handler for a particular class view mode; the commandID + the class view value's 
        /// index in QLViewMode.
        /// </summary>
        public const uint IDC_CLASSVIEW_HANDLER = 0x200d;

        #region Change per-time mode commands
        public const int IDC_SHOW_PERSEC = 0x200e;
        public const int IDC_SHOW_PERCENT = 0x200f;
        #endregion

        /// <summary>
        /// From here the ids jump to 0x2050 and then to the run from 0x2060 to 0x2069, leaving gaps
        /// below them.
        /// </summary>
        public const uint IDC_COPY_ALL = 0x2050;
        public const uint IDC_SHOW_DETAILS = 0x2060;
        public const uint IDC_DETAILS_BACK = 0x2061;
        public const uint IDC_DETAILS_FORWARD = 0x2062;
        public const uint IDC_START = 0x2063;
        public const uint IDC_SHOW_PROJECT = 0x2064;
        public const uint IDC_NEW_PROJECT = 0x2065;
        public const uint IDC_LOAD_PROJECT = 0x2066;
        public const uint IDC_SAVE_PROJECT = 0x2067;
        public const uint IDC_SAVE_PROJECT_AS = 0x2068;
        public const uint IDC_ATTACH = 0x2069;

        public const int IDC_START_PROJECT_ACTIVE = 0x2071;

        public const uint IDC_IMPORT_DUMP = 0x2074;

        public const uint IDC_RESET_LAYOUT = 0x2075;

        public const uint IDC_START_WPF_APP = 0x2076;

        public const uint IDC_COLUMN_CHOSER = 0x2077;
        public const uint IDC_AUTO_ADJUST = 0x2078 ;

        public const uint IDC_SHOW_IGNORED_ISSUES = 0x207a;
        /// <summary>
        /// This one is int, while the ids around it are uint, so a comparison with nCmdID needs a
        /// cast here.
        /// </summary>
        public const int IDC_IGNORE_RUNTIME_ISSUES = 0x207b;
        public const uint IDC_CALL_STACKS_SOURCE = 0x207c;
        public const uint IDC_CALL_STACKS_EXTERNAL = 0x207d;
        public const uint IDC_CALL_STACKS_ALL = 0x207e;
        public const uint IDC_START_SILVERLIGHT = 0x2080;

        public const int IDC_COLLECT_PEAK_SNAPSHOT = 0x2081;
        public const int IDC_RESET_PEAK_SNAPSHOT = 0x2082;
        public const int IDC_TRACK_PEAK_SNAPSHOTS = 0x2083;
        public const int IDC_NEW_SESSION = 0x2084;
        public const int IDC_MANAGE_FILTERS = 0x2085;

        public const int IDC_CANCEL_ANALYSIS = 0x2089;

        public const uint IDC_ONLY_ANALYZE_TRIVIAL_DUPLICATES = 0x2090;

        public const uint IDC_START_WINSTORE = 0x2091;

        public const uint IDC_DETECT_DUPLICATES = 0x2092;
        public const uint IDC_ANALYZE_NO_DUPLICATES = 0x2093;
        public const uint IDC_ANALYZE_FULL_DUPLICATES = 0x2094;

        #region Test running

        /// <summary>
        /// The test-run commands open a block at 0x2200, above every other id in the class; the
        /// constants after the region go back to 0x2095 through 0x2099.
        /// </summary>
        public const uint IDC_PROFILE_TESTS = 0x2200;
        public const int IDC_CLEAR_SESSION = 0x2201;
        #endregion

        public const int IDC_ONLY_NEW_ISSUES = 0x2095;
        public const int IDC_SHOW_CONDITIONALFORMATTING=0x2096;

        public const int IDC_USE_CONDITIONAL_TOTALS = 0x2097;

        /// <summary>
        /// IDG_ marks a group rather than a command. It holds the same value, 0x2099, as the
        /// options command declared after it.
        /// </summary>
        public const int IDG_TOOLS = 0x2099;
        public const int IDC_TOOLS_OPTIONS = 0x2099;
    }
}
