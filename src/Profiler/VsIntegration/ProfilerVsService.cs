/*
 * Creates, queries and stops timing-profiler sessions for a caller that identifies them by its own
 * SessionId type, which is turned into the profiler's SessionId through its string form. Creation
 * opens a new view, then creates and starts the session inside that view's task scope. Stopping
 * prefers the presenter that owns the session, so the stop runs through the presenter's task
 * scheduler, and falls back to stopping the session directly.
 */
using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.NetMemProfiler.VsIntegration;
using GaltaVan.Profiler.RealTime.Presenters;
using GaltaVan.Profiler;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration
{
    class ProfilerVsService : IProfilerService
    {
        static readonly ILogger dbgLogger = LoggerManager.GetLogger("-GaltaVan.Profiler.VsIntegration.ProfilerVsService");

        readonly VsProfilerApplication profilerApp;
        readonly ISessionFileManager sessionFileManager;

        internal ProfilerVsService( VsProfilerApplication profilerApp, ISessionFileManager sessionFileManager)
        {
            this.profilerApp = profilerApp;
            this.sessionFileManager = sessionFileManager;
        }

        /// <summary>
        /// Only the Professional edition may create sessions; other editions report false here.
        /// </summary>
        public bool CanCreateSession => ProfilerSettings.Edition == ProfilerEdition.Professional;

        public bool IsProfilerAvailable => true;

        public async Task<SessionInformation> CreateSessionAsync( string title, SessionCreateAction documentCreateAction)
        {
            using (var scope = dbgLogger.LogScope("CreateSession"))
            {
                // The new view becomes active only for MakeActiveIfVisible; every other create
                // action passes false.
                var presenter = (ProfilerMainPresenter)profilerApp.CreateView(documentCreateAction == SessionCreateAction.MakeActiveIfVisible);
                // A null title falls back to "Test session".
                var start = new ProfileProcessStartInfo(ProfilingType.DotNetTimingProfiler, title ?? "Test session");
                ActiveSession? session = null;
                try
                {
                    // Creating and starting the session happen inside this presenter task, which
                    // is disposed before the pending-action wait below.
                    using (var presenterTask = presenter.TaskScheduler.BeginTask())
                    {
                        var project = profilerApp.ActiveProject;
                        session = profilerApp.CreateSession( project, start, null,
                            null, null, presenter.Comparison, true);
                        session.SessionCallbacks = presenter.CreateSessionCallbacks();
                        session.AutoStop = false;
                        var opInfo = new OpInfo();
                        // TimeSpan.MaxValue is passed as the time span, together with the token of
                        // a fresh OpInfo.
                        await session.StartAsync( TimeSpan.MaxValue, opInfo.Token);
                    }
                    // Waits for actions already queued on the presenter's event invoker before the
                    // environment is read.
                    await presenter.TaskScheduler.EventInvoker.AwaitPendingActionsAsync();
                    // The environment is copied into a new dictionary; a null result yields an
                    // empty one rather than an error.
                    var dict = session.GetProfilerEnvironment(session.StartInfo);
                    Dictionary<string, string> resultDict = new Dictionary<string, string>();
                    if (dict != null)
                    {
                        foreach (String key in dict.Keys)
                        {
                            resultDict.Add(key, dict[key]);
                        }
                    }
                    var result = new SessionInformation(new SessionId(session.Id.ToString()), new ReadOnlyDictionary<string, string>(resultDict));
                    return result;
                }
                finally
                {
                    // Release runs on both success and failure, but only once the session has been
                    // assigned, so a failing CreateSession leaves nothing to release.
                    if (session != null)
                        session.Release();
                }
            }
        }

        public bool IsSessionAvailable(SessionId sessionId)
        {
            ActiveSession? activeSession = sessionFileManager.GetActiveSession(new GaltaVan.Profiler.SessionId( sessionId.ToString()));
            // An unknown id or a session that is not Running gives false; a running session also
            // needs at least one start process of the .NET timing type.
            if (activeSession != null && activeSession.State == ActiveSessionState.Running)
            {
                return activeSession.StartProcesses.Any(sp => sp.ProfilingType == ProfilingType.DotNetTimingProfiler);
            }
            return false;
        }

        public async Task StopSessionAsync( SessionId sessionId, SessionCloseAction documentCloseAction)
        {
            ActiveSession? activeSession = sessionFileManager.GetActiveSession(new GaltaVan.Profiler.SessionId( sessionId.ToString()));
            if (activeSession != null)
            {
                // The owning presenter is found by comparing each presenter's Session with the
                // looked-up session.
                var presenter = profilerApp.GetAllPresenters().FirstOrDefault(p => p.Session == activeSession);
                if (presenter != null)
                {
                    await presenter.TaskScheduler.QueueSessionActionIfNecessaryAsync(
                        async () =>
                        {
                            await presenter.StopProfilerAsync(ProfilerStop.Immediately);
                        });
                }
                else
                {
                    await activeSession.StopAsync().Task;
                }

                // Ignore never closes the view, Close always does, and any other action closes it
                // only when the session file has at least one snapshot header.
                bool close = false;
                if (documentCloseAction != SessionCloseAction.Ignore)
                {
                    close = documentCloseAction == SessionCloseAction.Close
                        || activeSession.SessionFile.GetSnapshotHeaders().Length > 0;
                }

                // Without an owning presenter there is no view to close, even if close is true.
                if (close && presenter != null)
                    presenter.TryClose();
            }
        }
    }
}
