using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler.Memory;
using GaltaVan.Threading;

namespace GaltaVan.Profiler
{
    public enum ActiveSessionState
    {
        NotStarted,
        Starting,
        Running,
        Stopping,
        Stopped
    }

    public enum ProfilerStop
    {
        Immediately
    }

    public sealed class SessionId : IEquatable<SessionId>
    {
        private readonly string value;

        public SessionId(string value)
        {
            this.value = value;
        }

        public bool Equals(SessionId other)
        {
            return other != null && other.value == value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SessionId);
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }

        public override string ToString()
        {
            return value;
        }
    }

    public class SessionStateEventArgs : EventArgs
    {
        public SessionStateEventArgs(ActiveSessionState state)
        {
            State = state;
        }

        public ActiveSessionState State { get; }
    }

    /// <summary>
    /// What a session tells the view that shows it.
    /// </summary>
    public interface ISessionCallbacks
    {
        void StateChanged(ActiveSessionState state);
        void SnapshotCollected(SnapshotHeader header);
    }

    /// <summary>
    /// The sessions of one view: the primary one is the session being shown.
    /// </summary>
    public class Comparison
    {
        public Comparison(EventInvoker eventInvoker)
        {
            EventInvoker = eventInvoker;
        }

        public ActiveSession PrimarySession { get; internal set; }

        /// <summary>
        /// True while a snapshot is being added to the primary session.
        /// </summary>
        public bool IsModifying { get; internal set; }

        public EventInvoker EventInvoker { get; }
    }

    /// <summary>
    /// A profiling session: starts its start infos through the process starters, keeps the
    /// processes it profiles and the snapshots collected from them, and ends what it started when
    /// it stops.
    /// </summary>
    public class ActiveSession
    {
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("GaltaVan.Profiler.ActiveSession");

        private readonly object syncRoot = new object();
        private readonly List<ProfiledProcess> profiledProcesses = new List<ProfiledProcess>();
        private readonly SessionStartSettings startSettings;
        private readonly IProcessStarterFactory starterFactory;
        private readonly SessionFileManager sessionFileManager;
        private int referenceCount;

        internal ActiveSession(ProfileProcessStartInfo[] startProcesses, SessionStartSettings startSettings, string name,
            Comparison comparison, IProcessStarterFactory starterFactory, SessionFileManager sessionFileManager)
        {
            Id = new SessionId(Guid.NewGuid().ToString("N"));
            StartProcesses = startProcesses;
            this.startSettings = startSettings ?? new SessionStartSettings();
            this.starterFactory = starterFactory;
            this.sessionFileManager = sessionFileManager;
            SessionFile = new SessionFile(name ?? startProcesses[0].ProfilingName);
            Comparison = comparison;
            comparison.PrimarySession = this;
            // The comparison holds the first reference.
            referenceCount = 1;
            sessionFileManager.Register(this);
        }

        public event EventHandler<SessionStateEventArgs> StateChanged;

        public SessionId Id { get; }

        public ActiveSessionState State { get; private set; }

        public ProfileProcessStartInfo[] StartProcesses { get; }

        public ProfileProcessStartInfo StartInfo
        {
            get { return StartProcesses[0]; }
        }

        public SessionFile SessionFile { get; }

        public Comparison Comparison { get; }

        public ISessionCallbacks SessionCallbacks { get; set; }

        /// <summary>
        /// Stops the session once every process it profiles has exited.
        /// </summary>
        public bool AutoStop { get; set; } = true;

        /// <summary>
        /// The variables that make the runtime load the profiler callback and connect it to this
        /// session.
        /// </summary>
        public static StringDictionary GetProfilerEnvironment(Guid callbackClsId, string connectorPipeName)
        {
            string clsId = callbackClsId.ToString("B");
            StringDictionary environment = new EnvironmentDictionary();
            environment["COR_ENABLE_PROFILING"] = "1";
            environment["COR_PROFILER"] = clsId;
            environment["CORECLR_ENABLE_PROFILING"] = "1";
            environment["CORECLR_PROFILER"] = clsId;
            environment["GALTAVAN_PROFILER_PIPE"] = connectorPipeName;
            return environment;
        }

        public StringDictionary GetProfilerEnvironment(ProfileProcessStartInfo startInfo)
        {
            return GetProfilerEnvironment(ProfilerSettings.ProfilerCallbackClsId, GetConnectorPipeName(startInfo));
        }

        /// <summary>
        /// The pipe that the profiler callback in a process started for startInfo connects to.
        /// </summary>
        public string GetConnectorPipeName(ProfileProcessStartInfo startInfo)
        {
            return "GaltaVan.Profiler." + Id + "." + Math.Max(0, Array.IndexOf(StartProcesses, startInfo));
        }

        /// <summary>
        /// Starts every start info through its process starter. Start infos without a program
        /// start nothing: the session runs and waits for processes to connect.
        /// </summary>
        public async Task StartAsync(TimeSpan timeout, OpInfoToken opInfo)
        {
            if (State != ActiveSessionState.NotStarted)
                throw new InvalidOperationException("The session has already been started.");

            SetState(ActiveSessionState.Starting);
            try
            {
                foreach (ProfileProcessStartInfo startInfo in StartProcesses)
                {
                    opInfo.CancellationToken.ThrowIfCancellationRequested();
                    ProcessStarter starter = starterFactory.Create(startInfo);
                    Task start = starter.StartAsync(this, startSettings.ProcessStarter, opInfo);
                    if (timeout != TimeSpan.MaxValue && await Task.WhenAny(start, Task.Delay(timeout)) != start)
                        throw new ProfilerException("Timed out while starting '" + startInfo.ProfilingName + "'.");
                    await start;
                }
            }
            catch (Exception)
            {
                StopAsync();
                throw;
            }

            SetState(ActiveSessionState.Running);
            CheckAutoStop();
        }

        /// <summary>
        /// Ends the processes the session started that still run, then moves to Stopped.
        /// </summary>
        public OpInfo StopAsync()
        {
            OpInfo opInfo = new OpInfo();
            if (State == ActiveSessionState.Stopped || State == ActiveSessionState.Stopping)
            {
                opInfo.Task = Task.CompletedTask;
                return opInfo;
            }

            SetState(ActiveSessionState.Stopping);
            foreach (ProfiledProcess process in GetProfiledProcesses())
            {
                try
                {
                    if (!process.ProcessInfo.HasExited)
                        process.ProcessInfo.Process.Kill();
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;
                    dbgLogger.Warn("Failed to end profiled process " + process.ProcessInfo.Id, ex);
                }
            }
            SetState(ActiveSessionState.Stopped);
            opInfo.Task = Task.CompletedTask;
            return opInfo;
        }

        public IList<ProfiledProcess> GetProfiledProcesses()
        {
            lock (syncRoot)
            {
                return profiledProcesses.ToList();
            }
        }

        public ProcessInfo GetProcessInfo(int profiledProcessId)
        {
            return GetProfiledProcesses().FirstOrDefault(p => p.Id == profiledProcessId)?.ProcessInfo;
        }

        internal void AddProfiledProcess(ProcessInfo processInfo, ProcessClassification classification, ProcessType processType)
        {
            ProfiledProcess process;
            lock (syncRoot)
            {
                process = new ProfiledProcess(profiledProcesses.Count + 1, processInfo, classification, processType);
                profiledProcesses.Add(process);
            }

            processInfo.Process.EnableRaisingEvents = true;
            processInfo.Process.Exited += (sender, e) => CheckAutoStop();
        }

        internal void AddSnapshotHeader(SnapshotHeader header)
        {
            SessionFile.AddSnapshotHeader(header);
            SessionCallbacks?.SnapshotCollected(header);
        }

        internal void AddReference()
        {
            Interlocked.Increment(ref referenceCount);
        }

        /// <summary>
        /// Drops a reference; the last one gone ends the session and removes it from the session
        /// file manager.
        /// </summary>
        public void Release()
        {
            if (Interlocked.Decrement(ref referenceCount) == 0)
            {
                StopAsync();
                sessionFileManager.Unregister(this);
            }
        }

        private void CheckAutoStop()
        {
            IList<ProfiledProcess> processes = GetProfiledProcesses();
            if (AutoStop && State == ActiveSessionState.Running && processes.Count > 0 && processes.All(p => p.ProcessInfo.HasExited))
                StopAsync();
        }

        private void SetState(ActiveSessionState state)
        {
            State = state;
            SessionCallbacks?.StateChanged(state);
            StateChanged?.Invoke(this, new SessionStateEventArgs(state));
        }
    }

    public interface ISessionFileManager
    {
        ActiveSession GetActiveSession(SessionId sessionId);
    }

    /// <summary>
    /// The sessions that are open in the application.
    /// </summary>
    public class SessionFileManager : ISessionFileManager
    {
        private readonly List<ActiveSession> sessions = new List<ActiveSession>();

        public ActiveSession GetActiveSession(SessionId sessionId)
        {
            lock (sessions)
            {
                return sessions.FirstOrDefault(s => s.Id.Equals(sessionId));
            }
        }

        internal IList<ActiveSession> GetActiveSessions()
        {
            lock (sessions)
            {
                return sessions.ToList();
            }
        }

        internal void Register(ActiveSession session)
        {
            lock (sessions)
            {
                sessions.Add(session);
            }
        }

        internal void Unregister(ActiveSession session)
        {
            lock (sessions)
            {
                sessions.Remove(session);
            }
        }
    }
}

namespace GaltaVan.Profiler.Memory
{
    public enum SnapshotCollection
    {
        Full,
        FullNoGC,
        Peak
    }

    public class ProfiledProcess
    {
        internal ProfiledProcess(int id, ProcessInfo processInfo, ProcessClassification classification, ProcessType processType)
        {
            Id = id;
            ProcessInfo = processInfo;
            Classification = classification;
            ProcessType = processType;
        }

        /// <summary>
        /// The process's number within its session (not the system's process id).
        /// </summary>
        public int Id { get; }

        internal ProcessInfo ProcessInfo { get; }

        public ProcessClassification Classification { get; }

        public ProcessType ProcessType { get; }
    }

    public class SnapshotHeader
    {
        public SnapshotHeader(string name, DateTime collectTime, SnapshotCollection collection, int[] processIds)
        {
            Name = name;
            CollectTime = collectTime;
            Collection = collection;
            ProcessIds = processIds;
        }

        public string Name { get; }
        public DateTime CollectTime { get; }
        public SnapshotCollection Collection { get; }

        /// <summary>
        /// The session numbers of the processes the snapshot was collected from.
        /// </summary>
        public int[] ProcessIds { get; }
    }

    /// <summary>
    /// The session's file: its name and the headers of the snapshots collected in it.
    /// </summary>
    public class SessionFile
    {
        private readonly List<SnapshotHeader> headers = new List<SnapshotHeader>();

        public SessionFile(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public SnapshotHeader[] GetSnapshotHeaders()
        {
            lock (headers)
            {
                return headers.ToArray();
            }
        }

        internal void AddSnapshotHeader(SnapshotHeader header)
        {
            lock (headers)
            {
                headers.Add(header);
            }
        }
    }
}
