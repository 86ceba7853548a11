using System;

namespace GaltaVan.VistaHelper
{
    /// <summary>
    /// Tells which Windows generation the process runs on.
    /// </summary>
    internal static class VistaTools
    {
        /// <summary>
        /// True on Windows NT 6 (Vista) or later; false on earlier Windows versions and on other
        /// platforms.
        /// </summary>
        internal static bool IsReallyVista()
        {
            OperatingSystem os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.Major >= 6;
        }
    }
}
