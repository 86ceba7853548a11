/*
 * Tests starting profiler sessions on real processes through the application. The program from
 * TestSupport.WriteScript writes files beside itself: out.txt holds its working folder and
 * arguments joined by '|', and env.txt holds its environment. Each test uses these files to check
 * what the session passed to the started process. Further tests cover a session stopping by
 * itself, a failed start, IIS Express and Silverlight arguments, when profiling may start, and
 * snapshot collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;
using Xunit;

namespace GaltaVan.NetMemProfiler.Tests
{
    public class SessionTests
    {
        [Fact]
        public async Task StartProfilerRunsTheProgramWithTheProfilerEnvironment()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);
            string script = TestSupport.WriteScript();
            string folder = Path.GetDirectoryName(script);
            var start = new ProfileProcessStartInfo(ProfilingType.Managed, script) { ProgramArguments = "one two", WorkingDirectory = folder };

            await app.StartProfilerAsync(presenter, new[] { start }, null, null, new SessionStartSettings());

            // The arguments "one two" arrive as two arguments, so with folder /x the line reads
            // /x|one|two.
            Assert.Equal(folder + "|one|two", TestSupport.ReadWhenWritten(Path.Combine(folder, "out.txt")).Trim());
            string environment = File.ReadAllText(Path.Combine(folder, "env.txt"));
            Assert.Contains("COR_PROFILER=" + ProfilerSettings.ProfilerCallbackClsId.ToString("B"), environment);
            // The pipe variable names the connector pipe that the session built for this start
            // info, the same pair UpdateEnvironment sets for test runners.
            Assert.Contains("GALTAVAN_PROFILER_PIPE=" + presenter.Session.GetConnectorPipeName(start), environment);
            Assert.Equal(ActiveSessionState.Running, presenter.Session.State);
            // The first profiled process's id is mapped to its OS process id, and the application
            // finds the presenter by that number.
            int processId = presenter.Session.GetProcessInfo(presenter.Session.GetProfiledProcesses()[0].Id).Id;
            Assert.Same(presenter, app.FindPresenterForProcess(processId));

            presenter.Session.StopAsync();
            // StopAsync is not awaited, so the test polls until process 1 has exited. After that,
            // the presenter is no longer found by that process id.
            TestSupport.WaitUntil(() => presenter.Session.GetProcessInfo(1).HasExited);
            Assert.True(presenter.Session.GetProcessInfo(1).HasExited);
            Assert.Null(app.FindPresenterForProcess(processId));
        }

        [Fact]
        public async Task OnlyOneStartInfoIsTakenForVisualStudioTargets()
        {
            var app = TestSupport.CreateApplication();
            var solution = new ProfileProcessStartInfo(ProfilingType.VsSolution, "Solution");

            // A VsSolution target accepts one start info, so two copies of the same one are
            // refused with InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() =>
                app.StartProfilerAsync(new ProfilerMainPresenter(app), new[] { solution, solution.Clone() }, null, null, null));
        }

        [Fact]
        public void LaunchFromProjectStartsTheProjectsProgram()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);
            string script = TestSupport.WriteScript();
            var project = new ProfilerProject("Script", new ProfileProcessStartInfo(ProfilingType.Managed, script));

            app.LaunchFromProject(project, presenter);

            Assert.EndsWith("||", TestSupport.ReadWhenWritten(Path.Combine(Path.GetDirectoryName(script), "out.txt")).Trim());
            // LaunchFromProject returns nothing to await, so the test waits until the presenter
            // has a running session.
            TestSupport.WaitUntil(() => presenter.Session?.State == ActiveSessionState.Running);
            Assert.Equal(ActiveSessionState.Running, presenter.Session.State);
            presenter.Session.StopAsync();
        }

        [Fact]
        public void SessionStopsByItselfWhenItsProcessesHaveExited()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);

            // /bin/true exits at once, and the session then moves to Stopped by itself with
            // AutoStop left as it is.
            app.StartProfilerAsync(presenter, new[] { new ProfileProcessStartInfo(ProfilingType.Managed, "/bin/true") }, null, null, null).Wait();

            TestSupport.WaitUntil(() => presenter.Session.State == ActiveSessionState.Stopped);
            Assert.Equal(ActiveSessionState.Stopped, presenter.Session.State);
        }

        [Fact]
        public async Task AProgramThatCannotStartFailsTheStartAndStopsTheSession()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);
            var missing = new ProfileProcessStartInfo(ProfilingType.Managed, Path.Combine(TestSupport.CreateFolder(), "missing"));

            // A missing program makes StartProfilerAsync throw ProfilerException, and the session
            // it created ends in Stopped, not Running.
            await Assert.ThrowsAsync<ProfilerException>(() => app.StartProfilerAsync(presenter, new[] { missing }, null, null, null));
            Assert.Equal(ActiveSessionState.Stopped, presenter.Session.State);
        }

        [Fact]
        public async Task IisExpressIsStartedWithItsSiteAndConfigInItsOwnFolder()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);
            string script = TestSupport.WriteScript();
            var start = new ProfileProcessStartInfo(ProfilingType.IISExpress, script) { Site = "My Site", IISExpressConfig = "site.config" };

            await app.StartProfilerAsync(presenter, new[] { start }, null, null, null);

            string folder = Path.GetDirectoryName(script);
            // IIS Express gets /site: and /config: arguments. The site name with a space stays one
            // argument, and the working folder is the script's own folder.
            Assert.Equal(folder + "|/site:My Site|/config:site.config", TestSupport.ReadWhenWritten(Path.Combine(folder, "out.txt")).Trim());
            presenter.Session.StopAsync();
        }

        [Fact]
        public async Task ASilverlightPackageIsOpenedInATestPageWrittenBesideIt()
        {
            var app = TestSupport.CreateApplication();
            string xap = Path.Combine(TestSupport.CreateFolder(), "Clock.xap");
            var start = new ProfileProcessStartInfo(ProfilingType.Silverlight, xap) { SilverlightStartType = SilverlightStartType.DynamicHtml };

            // There is no browser here to profile, so the start fails once the page is written.
            await Assert.ThrowsAsync<ProfilerException>(() => app.StartProfilerAsync(new ProfilerMainPresenter(app), new[] { start }, null, null, null));

            // The page is named after the package file, so Clock.xap gives ClockTestPage.html in
            // the same folder. Its source parameter points at the package by file name.
            string page = File.ReadAllText(Path.Combine(Path.GetDirectoryName(xap), "ClockTestPage.html"));
            Assert.Contains("type=\"application/x-silverlight-2\"", page);
            Assert.Contains("<param name=\"source\" value=\"Clock.xap\" />", page);
        }

        [Fact]
        public async Task ProfilingCanStartOnlyInAViewWithoutARunningSession()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);

            // VsSolution is refused in a fresh view while Managed is allowed, so the answer
            // depends on the profiling type as well as the view.
            Assert.False(app.CanStartProfiling(presenter, ProfilingType.VsSolution));
            Assert.True(app.CanStartProfiling(presenter, ProfilingType.Managed));

            await app.StartProfilerAsync(presenter, new[] { new ProfileProcessStartInfo(ProfilingType.TestRunner, (string)null) }, null, null, null);
            Assert.False(app.CanStartProfiling(presenter, ProfilingType.Managed));

            // Right after StopAsync, even without awaiting it, starting is allowed again.
            presenter.Session.StopAsync();
            Assert.True(app.CanStartProfiling(presenter, ProfilingType.Managed));
        }

        [Fact]
        public async Task SnapshotsAreCollectedOnlyFromARunningSession()
        {
            var app = TestSupport.CreateApplication();
            var presenter = new ProfilerMainPresenter(app);
            await app.StartProfilerAsync(presenter, new[] { new ProfileProcessStartInfo(ProfilingType.TestRunner, (string)null) }, null, null, null);

            // The result is cast to Task<bool>. True means the snapshot was taken and stored in
            // the session file.
            var collected = (Task<bool>)app.CollectSnapshotAsync(presenter, "First", null, SnapshotCollection.Full);
            Assert.True(await collected);
            Assert.Equal("First", presenter.Session.SessionFile.GetSnapshotHeaders().Single().Name);

            app.CollectPeakSnapshot(presenter);
            // CollectPeakSnapshot returns no task, so the test waits for a second header, marked
            // Peak, in the session file.
            TestSupport.WaitUntil(() => presenter.Session.SessionFile.GetSnapshotHeaders().Length == 2);
            Assert.Equal(SnapshotCollection.Peak, presenter.Session.SessionFile.GetSnapshotHeaders()[1].Collection);

            presenter.Session.StopAsync();
            // After the stop the call yields false, and the session file keeps its two snapshots.
            Assert.False(await (Task<bool>)app.CollectSnapshotAsync(presenter, "Late", null, SnapshotCollection.Full));
            Assert.Equal(2, presenter.Session.SessionFile.GetSnapshotHeaders().Length);
        }

        [Fact]
        public async Task WithoutAViewOrCurrentViewNoSnapshotIsCollected()
        {
            var app = TestSupport.CreateApplication();

            // With a null view and no current view, there is no session to collect from, so the
            // result is false.
            Assert.False(await (Task<bool>)app.CollectSnapshotAsync(null, "None", null, SnapshotCollection.Full));
        }
    }
}
