using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GaltaVan.Profiler.VsIntegration
{
    /// <summary>
    /// The profiler service the package offers to other Visual Studio extensions: they create a
    /// profiler session, start their own processes with the session's environment, and stop the
    /// session when done.
    /// </summary>
    [Guid("6D1C4A7E-2F5B-4E83-9C0A-7B3E91D2F458")]
    public interface IProfilerService
    {
        /// <summary>
        /// True when the current edition allows sessions to be created through this service.
        /// </summary>
        bool CanCreateSession { get; }

        bool IsProfilerAvailable { get; }

        /// <summary>
        /// Opens a session document, starts a session that waits for profiled processes, and
        /// returns its id and the environment variables a process needs to be profiled by it.
        /// </summary>
        Task<SessionInformation> CreateSessionAsync(string title, SessionCreateAction documentCreateAction);

        /// <summary>
        /// True while the session is running.
        /// </summary>
        bool IsSessionAvailable(SessionId sessionId);

        /// <summary>
        /// Stops the session, then closes its document as documentCloseAction says.
        /// </summary>
        Task StopSessionAsync(SessionId sessionId, SessionCloseAction documentCloseAction);
    }

    /// <summary>
    /// How the document of a new session is shown.
    /// </summary>
    public enum SessionCreateAction
    {
        /// <summary>
        /// The document is shown without being activated.
        /// </summary>
        ShowNoActivate,
        /// <summary>
        /// The document is shown and activated.
        /// </summary>
        MakeActiveIfVisible
    }

    /// <summary>
    /// What happens to the document of a session that is stopped.
    /// </summary>
    public enum SessionCloseAction
    {
        /// <summary>
        /// The document stays open.
        /// </summary>
        Ignore,
        /// <summary>
        /// The document is closed.
        /// </summary>
        Close,
        /// <summary>
        /// The document is closed only when the session holds at least one snapshot.
        /// </summary>
        CloseIfSnapshots
    }
}
