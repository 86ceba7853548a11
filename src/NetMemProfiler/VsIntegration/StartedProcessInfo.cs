/*
 * Bundles what is kept about a process started through a debug launch: its process information,
 * any temporary files created for it, and the launch action, as three settable properties.
 */
using System.Security.Cryptography;

using GaltaVan.Diagnostics;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// Information for a process started by an IVsLaunchDebugTargets.
    /// </summary>
    class StartedProcessInfo
    {
        public StartedProcessInfo()
        {
        }

        internal ProcessInfo ProcessInfo
        {
            get;
            set;
        }

        internal string[] TemporaryFiles
        {
            get;
            set;
        }

        internal DbgLaunchAction LaunchAction
        {
            get;
            set;
        }
    }
}
