/*
 * Hosts the profiler's project, session and presenter state, and leaves views, dialogs and UI
 * updates to a derived host class. Projects come in through LoadProject; the first one loaded
 * becomes ActiveProject. A start goes through StartProfilerAsync, which builds a session with
 * CreateLocalSession and starts it on a presenter. Session lifetimes are managed with
 * AddReference/Release pairs. Snapshots are taken against a presenter's running session, guarded
 * by the Comparison's IsModifying flag so that only one change runs at a time. Registered
 * presenters are kept in a list that is locked on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using GaltaVan.Diagnostics;
using GaltaVan.Mvvm;
using GaltaVan.NetMemProfiler.Presenters;
using GaltaVan.NetMemProfiler.UI;
using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;
using GaltaVan.Profiler.Presenters;
using GaltaVan.Profiler.RealTime.Presenters;
using GaltaVan.Profiler.Remote;
using GaltaVan.Profiler.Remote.Client;
using GaltaVan.Profiler.Settings;
using GaltaVan.Services;
using GaltaVan.Threading;

namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// The profiler application: its projects, sessions and the presenters that show them. A host
    /// (such as Visual Studio) derives from it to supply views, dialogs and process starting.
    /// </summary>
    public abstract class ProfilerApplicationImpl : IFolderBrowserService
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.NetMemProfiler.ProfilerApplicationImpl");

        /// <summary>
        /// Guarded by locking the list itself in every method that reads or changes it.
        /// </summary>
        private readonly List<ProfilerMainPresenter> presenters = new List<ProfilerMainPresenter>();
        private IDialogService dialogService;
        private IProcessStarterFactory processStarterFactory;

        protected ProfilerApplicationImpl()
        {
            // CreateViewModel is virtual and runs before a derived constructor's body, so an
            // override cannot rely on fields that body sets.
            ViewModel = CreateViewModel();
            ProjectsPresenter = new ProjectsPresenter(this);
        }

        public event EventHandler<ProfilerProjectEventArgs> ProjectLoaded;
        public event EventHandler<ProfilerProjectEventArgs> ProjectUnloaded;
        public abstract event EventHandler CurrentViewChanged;

        public ProfilerApplicationViewModel ViewModel { get; }

        /// <summary>
        /// Created on first use, as dialogs need the host's UI.
        /// </summary>
        public IDialogService DialogService
        {
            // Built on first access and reused after that; TopLevelWindow also goes through here,
            // so reading it creates the service.
            get { return dialogService ?? (dialogService = CreateDialogService()); }
        }

        public IDialogService MessageBoxService
        {
            get { return DialogService; }
        }

        public IFolderBrowserService FolderBrowserService
        {
            // This class supplies folder browsing itself through BrowseFolder.
            get { return this; }
        }

        public SessionFileManager SessionFileManager { get; } = new SessionFileManager();

        public RemoteProfilingManager RemoteProfilingManager { get; } = new RemoteProfilingManager();

        public RealTimeSeriesFactoryManager RealTimeSeriesFactoryManager { get; } = new RealTimeSeriesFactoryManager();

        public ProjectsPresenter ProjectsPresenter { get; }

        public ProfilerProject ActiveProject { get; set; }

        public IWin32Window TopLevelWindow
        {
            // With the default CreateDialogService the owner is null, so this is null until the
            // service's AssociatedObject is inside a window.
            get { return DialogService.TopLevelWindow; }
        }

        public abstract bool CanCreateView { get; }
        public abstract bool CanShowSource { get; }
        public abstract bool IsVisualStudio { get; }
        public abstract bool IsConsole { get; }
        public abstract IProfilerMainPresenter PrimaryView { get; }
        public abstract IProfilerMainPresenter CurrentView { get; set; }
        public abstract IHelpProvider HelpProvider { get; }

        /// <summary>
        /// Store apps can be profiled on Windows 8 (NT 6.2) and later.
        /// </summary>
        public virtual bool CanProfileWinStore
        {
            get
            {
                // Windows 8 reports NT version 6.2, so Windows 7 (6.1) gives false and 6.2 or
                // later gives true.
                return Environment.OSVersion.Platform == PlatformID.Win32NT
                    && Environment.OSVersion.Version >= new Version(6, 2);
            }
        }

        public abstract void StartProfilerUI();
        public abstract IProfilerMainPresenter CreateView();
        public abstract void UpdateUI();
        public abstract void ShowProjectsWindow();
        public abstract void ShowSource(string documentName, int sourceLine);

        protected virtual ProfilerApplicationViewModel CreateViewModel()
        {
            return new ProfilerApplicationViewModel();
        }

        public virtual IDialogService CreateDialogService()
        {
            return new DialogService(null, ViewLocator.Default);
        }

        protected virtual IProcessStarterFactory CreateProcessStarterFactory()
        {
            return new StandardProcessStarterFactory();
        }

        protected void ApplicationStarted(bool interactive)
        {
            dbgLogger.Info("Application started" + (interactive ? "" : " (not interactive)"));
        }

        /// <summary>
        /// Stops every session that still runs, ending what it started.
        /// </summary>
        protected void ApplicationEnded()
        {
            // Each StopAsync is started and not awaited, so this method returns before the
            // sessions have finished stopping.
            foreach (ActiveSession session in SessionFileManager.GetActiveSessions())
                session.StopAsync();
        }

        public ProfilerProject LoadProject(string filePath)
        {
            // A malformed file throws here, before ActiveProject or any event is touched.
            ProfilerProject project = ProfilerProject.Load(filePath);
            // Only the first project loaded becomes active; later loads raise the event but keep
            // the earlier ActiveProject.
            if (ActiveProject == null)
                ActiveProject = project;
            OnProjectLoaded(new ProfilerProjectEventArgs(project));
            return project;
        }

        protected virtual void OnProjectLoaded(ProfilerProjectEventArgs e)
        {
            ProjectLoaded?.Invoke(this, e);
        }

        protected virtual void OnProjectUnloaded(ProfilerProjectEventArgs e)
        {
            ProjectUnloaded?.Invoke(this, e);
        }

        public virtual void ResetLayout()
        {
        }

        public IEnumerable<ProfilerMainPresenter> GetAllPresenters()
        {
            lock (presenters)
            {
                // Returns a copy, so callers can enumerate it while other threads add or remove
                // presenters.
                return presenters.ToList();
            }
        }

        internal void AddPresenter(ProfilerMainPresenter presenter)
        {
            lock (presenters)
            {
                presenters.Add(presenter);
            }
        }

        internal void RemovePresenter(ProfilerMainPresenter presenter)
        {
            lock (presenters)
            {
                presenters.Remove(presenter);
            }
        }

        protected virtual ProfilerMainPresenter FindActivePresenter(IProfilerMainPresenter suggestedPresenter)
        {
            // An explicit presenter wins over CurrentView. A view that is not a
            // ProfilerMainPresenter yields null, which the snapshot methods treat as nothing to
            // do.
            return (suggestedPresenter ?? CurrentView) as ProfilerMainPresenter;
        }

        /// <summary>
        /// A new start needs a start type and a view that is not already running a session.
        /// </summary>
        public virtual bool CanStartProfiling(IProfilerMainPresenter presenter, ProfilingType profilingType)
        {
            // With no presenter, or a presenter whose session is null or Stopped, any type other
            // than None may start; a Running session blocks a new start.
            return profilingType != ProfilingType.None
                && (presenter == null || presenter.Session == null || presenter.Session.State == ActiveSessionState.Stopped);
        }

        /// <summary>
        /// Creates a session for the start infos in the presenter (a new view when null) and starts
        /// it.
        /// </summary>
        public virtual async Task StartProfilerAsync(IProfilerMainPresenter presenter,
            IEnumerable<ProfileProcessStartInfo> processStartInfos, RemoteAgentConnectionInfo agentConnectionInfo,
            RemoteProfilingCredentials credentials, SessionStartSettings startInfo)
        {
            List<ProfileProcessStartInfo> startInfos = processStartInfos.ToList();
            // Nothing happens on an empty list, and no view is created.
            if (startInfos.Count == 0)
                return;

            // A presenter of any other IProfilerMainPresenter type makes this cast throw
            // InvalidCastException.
            ProfilerMainPresenter mainPresenter = (ProfilerMainPresenter)(presenter ?? CreateView());
            // The first start info is the primary one. Locally the rest follow as additional
            // processes. The remote branch reaches CreateSession, which throws for any non-null
            // agent. The project comes from the settings and otherwise from ActiveProject.
            ActiveSession session = agentConnectionInfo == null
                ? CreateLocalSession(startInfo?.Project ?? ActiveProject, startInfos[0], startInfos.Skip(1), startInfo, null, mainPresenter.Comparison, true, null)
                : CreateSession(startInfo?.Project ?? ActiveProject, startInfos[0], agentConnectionInfo, credentials, startInfo, mainPresenter.Comparison, true);
            try
            {
                // The callbacks are attached before StartAsync, so events raised during startup
                // already reach the presenter.
                session.SessionCallbacks = mainPresenter.CreateSessionCallbacks();
                // The scope counts the presenter as busy until the start completes or fails, then
                // disposal decrements the count.
                using (mainPresenter.TaskScheduler.BeginTask())
                {
                    await session.StartAsync(TimeSpan.MaxValue, new OpInfo().Token);
                }
            }
            finally
            {
                // Releases the reference taken by passing addReference true, on failure as well as
                // on success.
                session.Release();
            }
        }

        public ActiveSession CreateSession(ProfilerProject project, ProfileProcessStartInfo startInfo,
            RemoteAgentConnectionInfo agentConnectionInfo, RemoteProfilingCredentials credentials, SessionStartSettings startSettings,
            Comparison comparison, bool addReference)
        {
            if (agentConnectionInfo != null)
                throw new ProfilerException("Remote profiling is not available: this build holds no remote profiling agent.");

            return CreateLocalSession(project, startInfo, null, startSettings, null, comparison, addReference, null);
        }

        /// <summary>
        /// A session in the comparison (replacing its earlier one) for the start infos; with
        /// addReference the caller holds a reference that it must Release.
        /// </summary>
        public ActiveSession CreateLocalSession(ProfilerProject project, ProfileProcessStartInfo startInfo,
            IEnumerable<ProfileProcessStartInfo> additionalStartInfos, SessionStartSettings startSettings, string sessionName,
            Comparison comparison, bool addReference, IProcessStarterFactory starterFactory)
        {
            // Without settings, symbols load unless the project's setting is Disable, or the
            // global default when there is no project; Enable gives true.
            if (startSettings == null)
                startSettings = new SessionStartSettings() { Project = project, LoadSymbols = (project != null ? project.Settings.LoadSymbols : DefaultSettings.LoadSymbols) != SymbolLoad.Disable };

            // Start info A with additional [B, C] gives [A, B, C]; null additional gives [A].
            ProfileProcessStartInfo[] startInfos = new[] { startInfo }.Concat(additionalStartInfos ?? Enumerable.Empty<ProfileProcessStartInfo>()).ToArray();
            // The earlier primary session is captured before the new session is built and released
            // only after it exists.
            ActiveSession previous = comparison.PrimarySession;
            ActiveSession session = new ActiveSession(startInfos, startSettings, sessionName, comparison,
                starterFactory ?? (processStarterFactory ?? (processStarterFactory = CreateProcessStarterFactory())), SessionFileManager);
            if (previous != null)
                previous.Release();
            if (addReference)
                session.AddReference();
            return session;
        }

        public virtual void LaunchFromProject(ProfilerProject project, IProfilerMainPresenter view)
        {
            // The task is not awaited, so this returns once the start has begun. The project's
            // StartInfo is its only process.
            StartProfilerAsync(view, new[] { project.StartInfo }, null, null,
                new SessionStartSettings() { Project = project, LoadSymbols = project.Settings.LoadSymbols != SymbolLoad.Disable }).Forget();
        }

        public virtual Task CollectSnapshotAsync(IProfilerMainPresenter presenter, string name,
            ICollection<ProfiledProcess> snapshotProcesses, SnapshotCollection snapshotCollection)
        {
            ProfilerMainPresenter activePresenter = FindActivePresenter(presenter);
            if (activePresenter == null)
                return Task.FromResult(false);

            return CollectSnapshotImplAsync(activePresenter, name, snapshotProcesses, snapshotCollection, ProfilerTaskBehaviour.Asynchronous);
        }

        public virtual void CollectPeakSnapshot(IProfilerMainPresenter presenter)
        {
            ProfilerMainPresenter activePresenter = FindActivePresenter(presenter);
            if (activePresenter != null)
                CollectPeakSnapshotImpl(activePresenter, ProfilerTaskBehaviour.Asynchronous);
        }

        /// <summary>
        /// Adds a snapshot of the presenter's running session (all its processes when none are
        /// given); false when there is no running session or it is being modified.
        /// </summary>
        protected Task<bool> CollectSnapshotImplAsync(ProfilerMainPresenter presenter, string name,
            ICollection<ProfiledProcess> snapshotProcesses, SnapshotCollection snapshotCollection, ProfilerTaskBehaviour behaviour)
        {
            Func<bool> collect = () => CollectSnapshot(presenter, name, snapshotProcesses, snapshotCollection);
            // Synchronous runs the collection on the caller's thread; asynchronous runs it on the
            // thread pool.
            return behaviour == ProfilerTaskBehaviour.Synchronous ? Task.FromResult(collect()) : Task.Run(collect);
        }

        protected void CollectPeakSnapshotImpl(ProfilerMainPresenter presenter, ProfilerTaskBehaviour behaviour)
        {
            // A null process list means every process of the session, and the name is fixed.
            CollectSnapshotImplAsync(presenter, "Peak snapshot", null, SnapshotCollection.Peak, behaviour).Forget();
        }

        private static bool CollectSnapshot(ProfilerMainPresenter presenter, string name,
            ICollection<ProfiledProcess> snapshotProcesses, SnapshotCollection snapshotCollection)
        {
            ActiveSession session = presenter.Session;
            Comparison comparison = presenter.Comparison;
            // The check and the setting of IsModifying happen under one lock on the comparison, so
            // only one caller passes while a change is in progress. The snapshot itself is built
            // outside the lock.
            lock (comparison)
            {
                if (session == null || session.State != ActiveSessionState.Running || comparison.IsModifying)
                    return false;

                comparison.IsModifying = true;
            }
            try
            {
                IEnumerable<ProfiledProcess> processes = snapshotProcesses ?? session.GetProfiledProcesses();
                // A null name is numbered from the headers already in the session file, so two
                // existing headers give "Snapshot #3".
                string snapshotName = name ?? "Snapshot #" + (session.SessionFile.GetSnapshotHeaders().Length + 1);
                // Only process ids are stored, stamped with local time.
                session.AddSnapshotHeader(new SnapshotHeader(snapshotName, DateTime.Now, snapshotCollection, processes.Select(p => p.Id).ToArray()));
                return true;
            }
            finally
            {
                // Cleared in finally so that a failed snapshot does not block every later one.
                comparison.IsModifying = false;
            }
        }

        public virtual string BrowseFolder(string initialFolder)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog() { SelectedPath = initialFolder ?? "" })
            {
                // Cancel returns an empty string, never null; a null initial folder also starts
                // empty.
                return dialog.ShowDialog(TopLevelWindow) == DialogResult.OK ? dialog.SelectedPath : "";
            }
        }

        public virtual DialogResult ShowDialog(IWin32Window topLevelWindow, Form form)
        {
            return form.ShowDialog(topLevelWindow);
        }

        public virtual DialogResult ShowMessageBox(IWin32Window topLevelWindow, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(topLevelWindow, text, caption, buttons, icon);
        }

        public DialogResult ShowMessageBox(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Uses the fixed caption "Profiler" and the top-level window, which may be null.
            return ShowMessageBox(TopLevelWindow, text, "Profiler", buttons, icon);
        }
    }
}
