using System;
using System.Threading.Tasks;

using GaltaVan.NetMemProfiler.ViewModels;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;
using GaltaVan.Profiler.Presenters;
using GaltaVan.Threading;

namespace GaltaVan.Profiler.Presenters
{
    public interface IProfilerMainPresenter
    {
        ActiveSession Session { get; }
        Comparison Comparison { get; }
    }

    public enum ProfilerTaskBehaviour
    {
        Asynchronous,
        Synchronous
    }
}

namespace GaltaVan.NetMemProfiler.Presenters
{
    /// <summary>
    /// Presents one session document: its comparison with the session, and the document model that
    /// the view shows.
    /// </summary>
    public class ProfilerMainPresenter : IProfilerMainPresenter
    {
        private readonly ProfilerApplicationImpl application;

        public ProfilerMainPresenter(ProfilerApplicationImpl application)
        {
            this.application = application;
            Comparison = new Comparison(new EventInvoker());
            TaskScheduler = new PresenterTaskScheduler(Comparison.EventInvoker);
            DocumentModel = new SessionDocumentViewModel() { Title = "Profiler Session" };
            application.AddPresenter(this);
        }

        /// <summary>
        /// Raised by TryClose: the document that hosts this presenter closes.
        /// </summary>
        public event EventHandler CloseRequested;

        public ActiveSession Session
        {
            get { return Comparison.PrimarySession; }
        }

        public Comparison Comparison { get; }

        public PresenterTaskScheduler TaskScheduler { get; }

        public SessionDocumentViewModel DocumentModel { get; }

        public bool IsClosed { get; private set; }

        public string Title
        {
            get { return DocumentModel.Title; }
        }

        public ISessionCallbacks CreateSessionCallbacks()
        {
            return new SessionCallbacks(this);
        }

        public async Task StopProfilerAsync(ProfilerStop stop)
        {
            ActiveSession session = Session;
            if (session != null)
                await session.StopAsync().Task;
        }

        /// <summary>
        /// Stops the session it shows and closes.
        /// </summary>
        public bool TryClose()
        {
            if (Session != null)
                Session.StopAsync();
            CloseRequested?.Invoke(this, EventArgs.Empty);
            Close();
            return true;
        }

        /// <summary>
        /// Called once the hosting document has closed: the presenter leaves the application and
        /// drops its session.
        /// </summary>
        public void Close()
        {
            if (IsClosed)
                return;
            IsClosed = true;
            application.RemovePresenter(this);
            if (Session != null)
                Session.Release();
        }

        private sealed class SessionCallbacks : ISessionCallbacks
        {
            private readonly ProfilerMainPresenter presenter;

            internal SessionCallbacks(ProfilerMainPresenter presenter)
            {
                this.presenter = presenter;
                presenter.Comparison.EventInvoker.Post(() => presenter.DocumentModel.Title = presenter.Session?.SessionFile.Name);
            }

            public void StateChanged(ActiveSessionState state)
            {
                presenter.Comparison.EventInvoker.Post(() => presenter.DocumentModel.State = state);
            }

            public void SnapshotCollected(SnapshotHeader header)
            {
                presenter.Comparison.EventInvoker.Post(() => presenter.DocumentModel.Snapshots.Add(header));
            }
        }
    }
}
