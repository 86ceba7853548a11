using System;

namespace GaltaVan.Profiler.VsIntegration.NmpTestRunner
{
    /// <summary>
    /// Points the test runner of the running Visual Studio version at a profiler session. The
    /// implementation lives in a version specific assembly that the application loads by name.
    /// </summary>
    public abstract class NmpTestRunnerClient
    {
        /// <summary>
        /// Sets the profiler variables that test processes inherit to the given profiler callback
        /// class id and connector pipe name. An empty class id clears them.
        /// </summary>
        public abstract void UpdateEnvironment(Guid clsid, string pipeName);
    }
}
