/*
 * Loads two native libraries from the profiler's native folder into the process once. The D3DX9_43
 * library is always loaded, and the VistaHelper library is loaded only when
 * VistaTools.IsReallyVista() reports true. A static flag makes later Init calls return
 * immediately.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

using GaltaVan.Diagnostics;
using GaltaVan.VistaHelper;
using GaltaVan.WinInterop.Kernel;

namespace GaltaVan.Profiler
{
    internal static class NativeLibraries
    {
        #region Private Fields

        private static bool s_librariesInitialized;
        private static readonly ILogger dbgLogger =
            LoggerManager.GetLogger("GaltaVan.Profiler.NativeLibraries");

        #endregion Private Fields

        #region Internal Methods

        internal static void Init()
        {
            // The flag is set at the end even when a load failed, so later calls do not retry a
            // library that failed to load.
            if (s_librariesInitialized)
                return;

            dbgLogger.Info("Loading native libraries");

            string basePath = ProfilerFolders.GetNativeBasePath();
            string d3DXPath = Path.Combine(basePath, "D3DX9_43");
            if (UnsafeNativeMethods.LoadLibrary(d3DXPath) == IntPtr.Zero)
            {
                // Read right after LoadLibrary returns zero, before the logging call can change
                // the thread's last error. A failure is only logged, and Init goes on.
                int lastError = Marshal.GetLastWin32Error();
                dbgLogger.Error(string.Format(
                    CultureInfo.InvariantCulture,
                    "Failed to load '{0}' (Win32 error: {1})",
                    d3DXPath, lastError ));
            }

            if( VistaTools.IsReallyVista() )
            {
                string vistaHelperPath = Path.Combine(basePath, "VistaHelper");
                if (UnsafeNativeMethods.LoadLibrary(vistaHelperPath) == IntPtr.Zero)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    dbgLogger.Error(string.Format(
                        CultureInfo.InvariantCulture,
                        "Failed to load '{0}' (Win32 error: {1})",
                        vistaHelperPath, lastError));
                }
            }

            s_librariesInitialized = true;
        }

        #endregion Internal Methods
    }
}
