using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

using OleInterop = Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using GaltaVan.Diagnostics;
using GaltaVan.WpfControls;
using GaltaVan.NetMemProfiler.Presenters;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// The document window of one profiler session. The pane is both the document data and the
    /// view; it hosts an EditorWpfControl whose main view shows the pane's presenter.
    /// </summary>
    [ComVisible(true)]
    public sealed class EditorPane2 :
        WindowPane,
        IVsPersistDocData,
        OleInterop.IPersist,
        IVsWindowFrameNotify,
        IVsWindowFrameNotify2
    {
        private const string DefaultCaption = "Profiler Session";

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-" + MethodInfo.GetCurrentMethod().DeclaringType.FullName);

        private EditorWpfControl editorControl;
        private VsProfilerApplication m_application;
        private ProfilerMainPresenter m_mainPresenter;
        private bool openSession;
        private bool closed;
        private ITrackSelection trackSelection;
        private SelectionContainer selectionContainer = new SelectionContainer();

        /// <summary>
        /// Creates the pane and its presenter; the pane gets its site, and with it its frame, only
        /// when the shell adds the document. openSession tells whether the pane was opened on an
        /// existing session rather than as a new one.
        /// </summary>
        internal EditorPane2(VsProfilerApplication application, bool openSession)
            : base(null)
        {
            if (application == null)
                throw new ArgumentNullException("application");

            m_application = application;
            this.openSession = openSession;

            m_mainPresenter = new ProfilerMainPresenter(application);
            m_mainPresenter.CloseRequested += MainPresenter_CloseRequested;

            editorControl = new EditorWpfControl();
            editorControl.MainViewControl.DataContext = m_mainPresenter.DocumentModel;
            editorControl.IsKeyboardFocusWithinChanged += EditorControl_IsKeyboardFocusWithinChanged;

            if (m_mainPresenter.DocumentModel != null)
                m_mainPresenter.DocumentModel.PropertyChanged += DocumentModel_PropertyChanged;
        }

        /// <summary>
        /// The presenter of the session shown in this document.
        /// </summary>
        public ProfilerMainPresenter MainPresenter
        {
            get { return m_mainPresenter; }
        }

        public override object Content
        {
            get { return editorControl; }

            set { base.Content = value; }
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The Properties window shows the session while this document is active.
            trackSelection = (ITrackSelection)GetService(typeof(STrackSelection));
            if (trackSelection != null)
            {
                object[] selection = new object[] { new ProfilerMainViewProperties(m_mainPresenter) };
                selectionContainer.SelectableObjects = selection;
                selectionContainer.SelectedObjects = selection;
                trackSelection.OnSelectChange(selectionContainer);
            }

            UpdateCaption();
        }

        /// <summary>
        /// Gives the panels of the session view back their default flags: the main panel fixed,
        /// the tasks panel fixed but hideable.
        /// </summary>
        internal void ResetLayout()
        {
            if (editorControl == null)
                return;

            editorControl.mainPanel.AllowDrag = false;
            editorControl.mainPanel.AllowFloat = false;
            editorControl.mainPanel.AllowMaximize = false;
            editorControl.mainPanel.AllowMinimize = false;
            editorControl.mainPanel.AllowRename = false;
            editorControl.mainPanel.AllowHide = false;
            editorControl.tasksPanel.AllowDrag = false;
            editorControl.tasksPanel.AllowFloat = false;
            editorControl.tasksPanel.AllowMaximize = false;
            editorControl.tasksPanel.AllowMinimize = false;
            editorControl.tasksPanel.AllowRename = false;
            editorControl.tasksPanel.AllowHide = true;
        }

        /// <summary>
        /// Called when the frame closes the pane: saves the layout and lets the application and
        /// the presenter know, then disposes the pane.
        /// </summary>
        protected override void OnClose()
        {
            NotifyClosed();

            base.OnClose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                NotifyClosed();

                if (m_mainPresenter != null && m_mainPresenter.DocumentModel != null)
                    m_mainPresenter.DocumentModel.PropertyChanged -= DocumentModel_PropertyChanged;

                if (editorControl != null)
                {
                    editorControl.IsKeyboardFocusWithinChanged -= EditorControl_IsKeyboardFocusWithinChanged;
                    DisposeHelpers.DisposeVisualTree(editorControl);
                    editorControl = null;
                }

                trackSelection = null;
                selectionContainer = null;
            }

            base.Dispose(disposing);

            if (disposing)
            {
                ((IVsWindowPane)this).SetSite(null);
            }
        }

        private void NotifyClosed()
        {
            if (closed)
                return;

            closed = true;
            try
            {
                if (editorControl != null)
                    editorControl.NotifyClosing();
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Error("Failed to save the session layout.", ex);
            }

            m_mainPresenter.CloseRequested -= MainPresenter_CloseRequested;
            m_application.ViewClosed(m_mainPresenter);
            m_mainPresenter.Close();
        }

        private void Activated()
        {
            if (!closed)
                m_application.AssignCurrentView(m_mainPresenter);
        }

        /// <summary>
        /// The presenter asks for its document to close: the frame is closed, which closes this
        /// pane.
        /// </summary>
        private void MainPresenter_CloseRequested(object sender, EventArgs e)
        {
            IVsWindowFrame frame = (IVsWindowFrame)GetService(typeof(SVsWindowFrame));
            if (frame != null)
                frame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_NoSave);
        }

        private void EditorControl_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool && (bool)e.NewValue)
                Activated();
        }

        private void DocumentModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Title")
                UpdateCaption();
        }

        /// <summary>
        /// The frame exists only once the pane is sited; before that nothing changes.
        /// </summary>
        private void UpdateCaption()
        {
            IVsWindowFrame frame = (IVsWindowFrame)GetService(typeof(SVsWindowFrame));
            if (frame != null)
            {
                string caption = m_mainPresenter.Title;
                if (String.IsNullOrEmpty(caption))
                    caption = DefaultCaption;

                frame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, caption);
            }
        }

        #region IPersist Members

        int OleInterop.IPersist.GetClassID(out Guid pClassID)
        {
            pClassID = GuidList.guidEditorFactory;
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsPersistDocData Members

        int IVsPersistDocData.GetGuidEditorType(out Guid pClassID)
        {
            return ((OleInterop.IPersist)this).GetClassID(out pClassID);
        }

        int IVsPersistDocData.IsDocDataDirty(out int pfDirty)
        {
            // A session document has nothing to save, so it is never dirty.
            pfDirty = 0;
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.SetUntitledDocPath(string pszDocDataPath)
        {
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.LoadDocData(string pszMkDocument)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsPersistDocData.SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
        {
            pbstrMkDocumentNew = null;
            pfSaveCanceled = 0;
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.Close()
        {
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
        {
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
        {
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.IsDocDataReloadable(out int pfReloadable)
        {
            pfReloadable = 0;
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.ReloadDocData(uint grfFlags)
        {
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsWindowFrameNotify2 Members

        int IVsWindowFrameNotify2.OnClose(ref uint pgrfSaveOptions)
        {
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsWindowFrameNotify Members

        /// <summary>
        /// A document that is shown or whose tab is activated becomes the current view.
        /// </summary>
        public int OnShow(int fShow)
        {
            if (fShow == (int)__FRAMESHOW.FRAMESHOW_WinShown || fShow == (int)__FRAMESHOW.FRAMESHOW_TabActivated)
                Activated();

            return VSConstants.S_OK;
        }

        public int OnMove()
        {
            return VSConstants.S_OK;
        }

        public int OnSize()
        {
            return VSConstants.S_OK;
        }

        public int OnDockableChange(int fDockable)
        {
            return VSConstants.S_OK;
        }

        #endregion
    }
}
