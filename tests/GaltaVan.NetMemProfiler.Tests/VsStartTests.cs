/*
 * Checks the Visual Studio side of starting a profiled process. The tests cover which starter is
 * chosen for a start info, whether project start infos keep their Visual Studio references when
 * cloned, whether environment blocks survive a split and rebuild, and whether the package can
 * create its project helper from a type name.
 */
using System;

using GaltaVan.NetMemProfiler.VsIntegration;
using GaltaVan.Profiler;
using GaltaVan.Profiler.VsIntegration;
using Microsoft.VisualStudio.Shell.Interop;
using Xunit;

namespace GaltaVan.NetMemProfiler.Tests
{
    public class VsStartTests
    {
        [Fact]
        public void ProjectStartInfosGetTheVisualStudioStarterAndOthersTheStandardOne()
        {
            // A null constructor argument is enough here, since these two Create calls only need
            // the start info.
            var factory = new VsProcessStarterFactory(null);

            Assert.IsType<VsProfileProcessStarter>(factory.Create(new VsProjectProfileProcessStartInfo(null, null, null, null, true)));
            Assert.IsType<StandardProcessStarter>(factory.Create(new ProfileProcessStartInfo(ProfilingType.Managed, "/bin/true")));
        }

        [Fact]
        public void CloneKeepsTheVisualStudioMembersAndAssignTakesOnlyProjectStartInfos()
        {
            var debugger = TestSupport.Fake<IVsDebugger4>();
            var project = TestSupport.Fake<IVsProject>();
            // The final true is what the clone reports as IsDotNetCore; the fakes give distinct
            // objects, so Assert.Same proves Clone passes the same references on.
            var info = new VsProjectProfileProcessStartInfo(debugger, project, null, null, true) { AllowedProcesses = AllowedProcess.AllDescendants };

            var clone = Assert.IsType<VsProjectProfileProcessStartInfo>(info.Clone());

            Assert.Same(debugger, clone.VsDebugger);
            Assert.Same(project, clone.Project);
            Assert.True(clone.IsDotNetCore);
            Assert.Equal(AllowedProcess.AllDescendants, clone.AllowedProcesses);
            Assert.Equal("Visual Studio Project", clone.ProfilingName);
            // Assign on a project start info rejects a plain ProfileProcessStartInfo instead of
            // copying its common members.
            Assert.Throws<InvalidOperationException>(() => info.Assign(new ProfileProcessStartInfo(ProfilingType.Managed, "/bin/true")));
        }

        [Fact]
        public void EnvironmentBlocksSplitAndBuildBackUnchanged()
        {
            // Each name=value pair ends in a NUL and one more NUL ends the block; the first
            // entry's name begins with '='.
            string block = "=C:=C:\\\0ComSpec=C:\\Windows\\cmd.exe\0Path=C:\\bin;C:\\tools\0windir=C:\\Windows\0\0";

            // Looking up "PATH" finds the "Path" entry, so names match without regard to case.
            Assert.Equal("C:\\bin;C:\\tools", ProcessStarter.SplitEnvironmentString(block)["PATH"]);
            // Rebuilding gives back the exact block, so the split keeps order, casing and the
            // "=C:" entry.
            Assert.Equal(block, ProcessStarter.BuildEnvironmentString(ProcessStarter.SplitEnvironmentString(block)));
            Assert.Equal(0, ProcessStarter.SplitEnvironmentString("").Count);
            Assert.Equal(0, ProcessStarter.SplitEnvironmentString(null).Count);
        }

        [Fact]
        public void TheDotNetCoreProjectHelperIsCreatedFromThePackagesAssemblyByName()
        {
            var package = new MemProfilerVsPackage();

            // The second name yields null, not an exception.
            Assert.IsType<VsProjectHelper>(package.VsVersionServiceProvider.CreateService<IVsProjectHelper>("GaltaVan.Profiler.VsIntegration.VsProjectHelper"));
            Assert.Null(package.VsVersionServiceProvider.CreateService<IVsProjectHelper>("GaltaVan.Profiler.VsIntegration.ProfilerVsService"));
        }
    }
}
