using GaltaVan.Diagnostics;

using GaltaVan.NetMemProfiler.VsIntegration;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;

namespace GaltaVan.Profiler.VsIntegration
{
}
