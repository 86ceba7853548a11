/*
 * Tests ProfilerVsService and the test runner client. StartSessionAsync creates and starts a
 * session in a presenter and wraps its id as the service's SessionId. The service reports a
 * running timing session as available until StopSessionAsync stops it, while a test runner session
 * is reported unavailable. Close or Ignore decides whether the document is removed. The client
 * test checks that UpdateEnvironment sets and clears COR_PROFILER and the pipe variable in this
 * process.
 */
using System;
using System.Threading.Tasks;

using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.Profiler;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Profiler.VsIntegration.NmpTestRunner;
using GaltaVan.Threading;
using SessionId = GaltaVan.Profiler.VsIntegration.SessionId;
using Xunit;

namespace GaltaVan.NetMemProfiler.Tests
{
    public class ServiceTests
    {
        [Fact]
        public async Task ARunningTimingSessionIsAvailableUntilStoppedAndClosed()
        {
            var app = TestSupport.CreateApplication();
            var service = new ProfilerVsService(app, app.SessionFileManager);
            var presenter = new ProfilerMainPresenter(app);
            var id = await StartSessionAsync(app, presenter, ProfilingType.DotNetTimingProfiler);

            Assert.True(service.IsSessionAvailable(id));

            await service.StopSessionAsync(id, SessionCloseAction.Close);

            Assert.False(service.IsSessionAvailable(id));
            Assert.Equal(ActiveSessionState.Stopped, presenter.Session.State);
            Assert.True(presenter.IsClosed);
            Assert.DoesNotContain(presenter, app.GetAllPresenters());
        }

        [Fact]
        public async Task OtherSessionsAreNotAvailableAndIgnoreKeepsTheDocumentOpen()
        {
            var app = TestSupport.CreateApplication();
            var service = new ProfilerVsService(app, app.SessionFileManager);
            var presenter = new ProfilerMainPresenter(app);
            var id = await StartSessionAsync(app, presenter, ProfilingType.TestRunner);

            // A running TestRunner session is reported unavailable, yet StopSessionAsync still
            // stops it.
            Assert.False(service.IsSessionAvailable(id));

            await service.StopSessionAsync(id, SessionCloseAction.Ignore);

            Assert.Equal(ActiveSessionState.Stopped, presenter.Session.State);
            Assert.False(presenter.IsClosed);
            Assert.Contains(presenter, app.GetAllPresenters());
        }

        [Fact]
        public void TheTestRunnerClientSetsAndClearsTheProfilerVariables()
        {
            var client = new NmpTestRunnerClientImpl();

            client.UpdateEnvironment(ProfilerSettings.ProfilerCallbackClsId, "pipe");
            Assert.Equal(ProfilerSettings.ProfilerCallbackClsId.ToString("B"), Environment.GetEnvironmentVariable("COR_PROFILER"));
            Assert.Equal("pipe", Environment.GetEnvironmentVariable("GALTAVAN_PROFILER_PIPE"));

            // An empty class id clears every variable the session environment names, whatever pipe
            // name is passed.
            client.UpdateEnvironment(Guid.Empty, string.Empty);
            Assert.Null(Environment.GetEnvironmentVariable("COR_PROFILER"));
            Assert.Null(Environment.GetEnvironmentVariable("GALTAVAN_PROFILER_PIPE"));
        }

        private static async Task<SessionId> StartSessionAsync(ProfilerApplicationImpl app, ProfilerMainPresenter presenter, ProfilingType profilingType)
        {
            ActiveSession session = app.CreateSession(null, new ProfileProcessStartInfo(profilingType, "Session"), null, null, null, presenter.Comparison, true);
            // AutoStop is turned off so the session does not stop on its own while the test checks
            // it.
            session.AutoStop = false;
            // TimeSpan.MaxValue passes no practical time limit to the start, and the token comes
            // from a fresh OpInfo.
            await session.StartAsync(TimeSpan.MaxValue, new OpInfo().Token);
            session.Release();
            return new SessionId(session.Id.ToString());
        }
    }
}
