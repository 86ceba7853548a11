using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// Project queries that depend on the running Visual Studio version. The application creates
    /// the implementation by name through the package's VsVersionServiceProvider.
    /// </summary>
    internal interface IVsProjectHelper
    {
        /// <summary>
        /// True when the project's capabilities satisfy the capability expression, for example
        /// "DotNetCore | DotNetCoreWeb".
        /// </summary>
        bool IsCapabilityMatch(IVsHierarchy hierarchy, string capabilities);
    }

    /// <summary>
    /// Answers project queries through the Visual Studio SDK.
    /// </summary>
    internal class VsProjectHelper : IVsProjectHelper
    {
        public bool IsCapabilityMatch(IVsHierarchy hierarchy, string capabilities)
        {
            return PackageUtilities.IsCapabilityMatch(hierarchy, capabilities);
        }
    }
}
