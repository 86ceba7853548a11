// Stand-in: the vendor's update server cannot be reached from this build, so the update check only
// logs that no check was made.
using GaltaVan.Diagnostics;

namespace GaltaVan.NetMemProfiler.Updates
{
    internal static class UpdateChecker
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.NetMemProfiler.Updates.UpdateChecker");

        internal static void CheckForUpdates()
        {
            dbgLogger.Info("No update server is available; updates were not checked.");
        }
    }
}
