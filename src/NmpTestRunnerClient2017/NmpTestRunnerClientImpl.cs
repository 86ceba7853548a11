using System;
using System.Collections.Specialized;

namespace GaltaVan.Profiler.VsIntegration.NmpTestRunner
{
    /// <summary>
    /// Test runner client for Visual Studio 2017 and later. The test hosts that Visual Studio
    /// starts inherit its environment, so the profiler variables are set in this process's
    /// environment.
    /// </summary>
    public class NmpTestRunnerClientImpl : NmpTestRunnerClient
    {
        /// <summary>
        /// Sets the variables a profiled session needs, the same ones the session itself gives
        /// the processes it starts. An empty class id removes them.
        /// </summary>
        public override void UpdateEnvironment(Guid clsid, string pipeName)
        {
            StringDictionary profilerEnvironment = ActiveSession.GetProfilerEnvironment(clsid, pipeName ?? string.Empty);
            bool clear = clsid == Guid.Empty;

            foreach (string key in profilerEnvironment.Keys)
                Environment.SetEnvironmentVariable(key, clear ? null : profilerEnvironment[key]);
        }
    }
}
