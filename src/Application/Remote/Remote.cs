namespace GaltaVan.Profiler.Remote
{
    /// <summary>
    /// Where a remote profiling agent listens. This build profiles local processes only.
    /// </summary>
    public class RemoteAgentConnectionInfo
    {
    }

    /// <summary>
    /// The remote agents known to the application (none in this build).
    /// </summary>
    public class RemoteProfilingManager
    {
    }
}

namespace GaltaVan.Profiler.Remote.Client
{
    public class RemoteProfilingCredentials
    {
    }
}

namespace GaltaVan.Profiler.RealTime.Presenters
{
    /// <summary>
    /// The real-time series sources known to the application (none in this build).
    /// </summary>
    public class RealTimeSeriesFactoryManager
    {
    }
}
