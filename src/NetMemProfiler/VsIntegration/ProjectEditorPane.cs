/*
 * Hosts the profiler project editor in a document window and implements the persistence interfaces
 * through which the shell loads and saves a project file. The constructor builds the WPF control
 * and a SettingsEditorPresenter over the application's managers, then binds the control to the
 * presenter's view model. Initialize runs once the pane is sited; it clears the Properties window
 * selection and sets the frame's owner caption. Load records the path and, only for a pane created
 * to open a session, asks the application to load the project and hands it to the presenter; Save
 * writes through that project. Dirty tracking always reports clean, and Dispose releases the
 * presenter and the control's visual tree before the base pane, then clears the site.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using OleInterop = Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using GaltaVan.Diagnostics;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Settings;
using GaltaVan.WpfControls;
using GaltaVan.Mvvm;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// COM visibility lets the shell query the persistence, frame-notify and command interfaces
    /// through the IUnknown that the factory hands it.
    /// </summary>
    [ComVisible(true)]
    public sealed class ProjectEditorPane :
        WindowPane,
        IVsPersistDocData,
        IPersistFileFormat,
        OleInterop.IPersist,
        IVsWindowFrameNotify,
        IVsWindowFrameNotify2,
        OleInterop.IOleCommandTarget
    {
        // The index of the file format.
        public const uint myFormat = 0;

        // On disk filename extension and filter for the profiler project editor.
        public const string myExtension = ".prfproj";

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-"+MethodInfo.GetCurrentMethod().DeclaringType.FullName);

        private ProjectEditorControl editorControl;
        private AssociatedCommands associatedCommands;
        /// <summary>
        /// This is the path of the last loaded file, or of the last save made with fRemember set.
        /// It starts empty, GetCurFile reports it, and SaveDocData passes it to the shell.
        /// </summary>
        private string fileName = String.Empty;
        /// <summary>
        /// This flag is set by the factory. When it is false, Load only records the path and
        /// refreshes the caption and never loads a project.
        /// </summary>
        private bool openSession = false;
        private VsProfilerApplication m_application;
        private MemProfilerVsPackage m_package;
        SettingsEditorPresenter projectPresenter;
        private ITrackSelection trackSelection;
        /// <summary>
        /// This container is handed to the shell's selection tracker. Its lists are left null, so
        /// the pane offers nothing to the Properties window.
        /// </summary>
        private SelectionContainer selectionContainer = new SelectionContainer();

        internal ProjectEditorPane( VsProfilerApplication application , bool openSession)
            : base( null)
        {
            // The base pane gets no service provider here. Services are available only after the
            // shell sites the pane, which is why Initialize, not the constructor, queries them.
            PrivateInit(application, openSession);
        }

        // This method overrides the base Window.Initialize method.
        protected override void Initialize()
        {
            // Always call the base class method.
            base.Initialize();

            // The tracker is fetched here rather than in PrivateInit because GetService can only
            // answer once the pane is sited.
            trackSelection = (ITrackSelection)GetService(typeof(STrackSelection));
            selectionContainer.SelectableObjects = null;
            selectionContainer.SelectedObjects = null;
            trackSelection.OnSelectChange(selectionContainer);
            // Pass an empty selection
            trackSelection.OnSelectChange(selectionContainer);

            // The frame exists by now, so the owner caption can be set. Load and
            // SetUntitledDocPath call UpdateCaption again later.
            UpdateCaption();
        }

        // This method is calls in response to a WM_CLOSE message.
        protected override void OnClose()
        {
            // Perform custom actions here before closing occurs.

            base.OnClose();
        }

        protected override void Dispose(bool disposing)
        {
            // Managed members are released only when disposing is true; otherwise the call goes
            // straight to the base pane.
            if (disposing)
            { // This is a managed caller; dispose the designer.
                // The presenter is released first, then the control's visual tree. Both fields are
                // nulled afterwards, so a second Dispose skips them.
                if (projectPresenter != null)
                    projectPresenter.Dispose();

                projectPresenter = null;

                if (editorControl!= null)
                {
                    DisposeHelpers.DisposeVisualTree(editorControl);
                    editorControl = null;
                }

                m_application = null;
                fileName = null;
                trackSelection = null;
                selectionContainer = null;
            }
            
            base.Dispose(disposing);
            
            if (disposing)
            {   
                ((IVsWindowPane)this).SetSite(null);
            }
        }
        
        // This property accesses the control that might be displayed in a VS tool window.
        public override object Content
        {
            // The shell reads the editor control built in PrivateInit from this getter. A value
            // given to the setter reaches the base pane but is not what this getter returns.
            get { return editorControl;  }

            set { base.Content = value; }
        }

        #region Private and protected methods
        /// <summary>
        /// This runs from the constructor before the pane is sited, so it relies only on the
        /// application object and never on GetService.
        /// </summary>
        private void PrivateInit(VsProfilerApplication application, bool openSession)
        {
            m_application = application;
            m_package = m_application.Package;
            
            this.openSession = openSession;
            // The control has to exist before AssociatedCommands wraps it and before its
            // DataContext is set to the presenter's view model.
            editorControl = new ProjectEditorControl();

            associatedCommands = new AssociatedCommands(GuidList.guidMemProfilerVSPackageCmdSet,
                editorControl,
                editorControl);

            // The presenter is built from the application's managers and services. Caption and
            // Load both go through it, so it has to exist before the factory reads Caption.
            projectPresenter = new SettingsEditorPresenter(m_application.SessionFileManager, m_application.RemoteProfilingManager, m_application.RealTimeSeriesFactoryManager,
                m_application.MessageBoxService, m_application.FolderBrowserService);
            editorControl.DataContext = projectPresenter.ViewModel;

            AssociateCommands();
        }
        #endregion

        #region IVsWindowPane members
        #endregion

        #region IVswindowFrameNotify2 Members
        #endregion

        #region IVsPersistDocData Members

        #region Properties
        public string FileName
        {
            get
            {
                return fileName;
            }
        }

        /// <summary>
        /// The factory reads this for the initial editor caption, straight from the view model. It
        /// can be empty, and UpdateCaption replaces an empty value with a default.
        /// </summary>
        public string Caption
        {
            get
            {
                return projectPresenter.ViewModel.Caption;
            }
        }
        #endregion

        #region Methods
        private void UpdateCaption()
        {
            // The frame is looked up through the site on each call; if no frame is found, no
            // caption is set.
            IVsWindowFrame windowFrame = (IVsWindowFrame)GetService(typeof(SVsWindowFrame));

            if (windowFrame != null)
            {
                string caption = projectPresenter.ViewModel.Caption;
                // A null or empty caption falls back to a fixed title, so the owner caption is
                // never blank.
                if (String.IsNullOrEmpty(caption))
                    caption = "Profiler Project";
                
                windowFrame.SetProperty((int)__VSFPROPID.VSFPROPID_OwnerCaption, caption);
            }
        }
        #endregion

        #endregion

        #region Command handling

        void AssociateCommands()
        {
        }

        public int QueryStatus(ref Guid guidCmdGroup, uint cCmds, OleInterop.OLECMD[] prgCmds, IntPtr pCmdText)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// This asks the command whether it can run with its own parameter, then maps the answer to
        /// OLE flags.
        /// </summary>
        OleInterop.OLECMDF UpdateCommandFlags(NewCommandData cmdData)
        {
            bool isEnabled = cmdData.Command.CanExecute(cmdData.CommandParameter);
            return UpdateCommandFlags(isEnabled, cmdData);
        }

        /// <summary>
        /// SUPPORTED is always set. ENABLED is added when canExecute is true, INVISIBLE when the
        /// data is not visible, and LATCHED for a checked CheckCommandData. For example, canExecute
        /// true, Visible false and IsChecked true give SUPPORTED|ENABLED|INVISIBLE|LATCHED.
        /// </summary>
        OleInterop.OLECMDF UpdateCommandFlags(bool canExecute, NewCommandData cmdData)
        {
            OleInterop.OLECMDF flags = OleInterop.OLECMDF.OLECMDF_SUPPORTED;

            if (canExecute)
                flags |= OleInterop.OLECMDF.OLECMDF_ENABLED;

            // A null cmdData yields only SUPPORTED or SUPPORTED|ENABLED, because the as-cast below
            // is then null too.
            if (cmdData != null)
            {
                if (!cmdData.Visible)
                    flags |= OleInterop.OLECMDF.OLECMDF_INVISIBLE;
            }

            CheckCommandData checkCmdData = cmdData as CheckCommandData;
            if (checkCmdData != null)
            {
                if (checkCmdData.IsChecked)
                    flags |= OleInterop.OLECMDF.OLECMDF_LATCHED;
            }

            return flags;
        }

        public int Exec(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // E_NOTIMPL tells the shell to pass the command on to the next target.
            return VSConstants.E_NOTIMPL;
        }

        #endregion

        #region IPersist Members

        /// <summary>
        /// The other class-id methods end here, reporting the editor factory's GUID as the
        /// document's class.
        /// </summary>
        int OleInterop.IPersist.GetClassID(out Guid pClassID)
        {
            pClassID = GuidList.guidProjectEditorFactory;
            return VSConstants.S_OK;
        }

        #endregion

        #region IPersistFileFormat Members

        int IPersistFileFormat.SaveCompleted(string pszFilename)
        {
            return VSConstants.S_OK;
        }

        int IPersistFileFormat.GetCurFile(out string ppszFilename, out uint pnFormatIndex)
        {
            // Only one format exists, index 0, and the current path is the stored fileName, which
            // may be empty.
            pnFormatIndex = myFormat;
            ppszFilename = fileName;
            return VSConstants.S_OK;
        }

        int IPersistFileFormat.InitNew(uint nFormatIndex)
        {
            // Any index other than myFormat is rejected. Index 0 succeeds without changing any
            // state.
            if (nFormatIndex != myFormat)
                return VSConstants.E_INVALIDARG;

            return VSConstants.S_OK;
        }

        int IPersistFileFormat.GetClassID(out Guid pClassID)
        {
            // ThrowOnFailure would turn a failing HRESULT into an exception, but the IPersist
            // version always returns S_OK.
            ErrorHandler.ThrowOnFailure(((OleInterop.IPersist)this).GetClassID(out pClassID));
            return VSConstants.S_OK;
        }

        int IPersistFileFormat.GetFormatList(out string ppszFormatList)
        {
            // First format is the default so it should be in the format list while the rest of the supported formats should be separated by \n.
            string formatList =
                String.Format(".NET Memory Profiler Project (*{0}){1}*{0}{1}{1}", myExtension, '\n');

            // With myExtension ".prfproj", the list reads ".NET Memory Profiler Project
            // (*.prfproj)\n*.prfproj\n\n": the description, the pattern, then an empty entry that
            // ends the list.
            ppszFormatList = formatList;
            return VSConstants.S_OK;
        }

        int IPersistFileFormat.Load(string pszFilename, uint grfMode, int fReadOnly)
        {
            // The path is stored before the openSession check, so even a pane that will not open
            // the session reports this file from GetCurFile. A null path keeps the stored one.
            if (pszFilename != null)
                fileName = pszFilename;
            
            // Without a session, the method returns before the wait cursor and before any project
            // is loaded.
            if (!openSession)
            { // Just store the file path, and treat it as a UI caption
                UpdateCaption();
                return VSConstants.S_OK;
            }

            // With a null path, the stored fileName is used. The call is rejected only if that
            // stored name is null or empty as well.
            if (pszFilename == null)
            {
                if (fileName == null || fileName.Length == 0)
                    return VSConstants.E_INVALIDARG;
            }
            
            bool useStoredFile=false;
            if (pszFilename == null)
            {
                useStoredFile = true;
            }

            // The wait cursor is optional: if the shell service is missing, it is simply skipped.
            IVsUIShell shell = (IVsUIShell)GetService(typeof(SVsUIShell));
            if (shell != null)
            {
                shell.SetWaitCursor();
            }
            if (!useStoredFile)
                fileName = pszFilename;

            // Nothing here catches an exception from LoadProject, so it propagates out of Load.
            ProfilerProject project = m_application.LoadProject(fileName);
            projectPresenter.Project = project;

            return VSConstants.S_OK;
        }
        
        int IPersistFileFormat.IsDirty(out int pfIsDirty)
        {
            // The document always reports clean, so IsDocDataDirty reports 0 as well.
            pfIsDirty = 0;
            return VSConstants.S_OK;
        }

        int IPersistFileFormat.Save(string pszFilename, int fRemember, uint nFormatIndex)
        {
            try
            {
                // With no project loaded, nothing is written, but the new name is still kept,
                // unless the save is a copy (fRemember is 0).
                if (projectPresenter.Project != null)
                    projectPresenter.Project.Save(pszFilename);

                if (fRemember != 0)
                    fileName = pszFilename;
            }
            catch (Exception)
            {
                return VSConstants.E_FAIL;
            }
            
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsPersistDocData Members

        int IVsPersistDocData.IsDocDataDirty(out int pfDirty)
        {
            // This delegates to IsDirty, so it always reports 0.
            return ((IPersistFileFormat)this).IsDirty(out pfDirty);
        }

        int IVsPersistDocData.SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
        {
            pbstrMkDocumentNew = null;
            pfSaveCanceled = 0;
            int hr = VSConstants.S_OK;

            switch (dwSave)
            {
                // Save and Silent Save save under the current name; the shell is asked for the
                // same kind of save.
                case VSSAVEFLAGS.VSSAVE_Save:
                case VSSAVEFLAGS.VSSAVE_SilentSave:
                    {
                        IVsUIShell shell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
                        // The shell performs the save with this object as the document data and
                        // returns the new moniker and the cancel flag.
                        hr = shell.SaveDocDataToFile(dwSave, this, fileName, out pbstrMkDocumentNew, out pfSaveCanceled);

                        break;
                    }
                case VSSAVEFLAGS.VSSAVE_SaveAs:
                case VSSAVEFLAGS.VSSAVE_SaveCopyAs:
                {
                        // The proposed name gets .prfproj appended unless it already ends with it,
                        // ignoring case. For example, "run" becomes "run.prfproj" and
                        // "RUN.PRFPROJ" is kept. This updates fileName for Save Copy As too.
                        if (!fileName.EndsWith(myExtension, StringComparison.InvariantCultureIgnoreCase))
                            fileName += myExtension;

                        IVsUIShell shell = (IVsUIShell)this.GetService(typeof(SVsUIShell));
                        hr = shell.SaveDocDataToFile(dwSave, this, fileName, out pbstrMkDocumentNew, out pfSaveCanceled);
                        
                        break;
                   }
                default:
                   {
                        // Any other save flag returns E_UNEXPECTED without calling the shell.
                        return VSConstants.E_UNEXPECTED;
                   }
            }
            return hr;
        }

        /// <summary>
        /// Reloading goes through Load with mode 0 and not read-only, so it follows the same
        /// openSession rule as a first open.
        /// </summary>
        int IVsPersistDocData.LoadDocData(string pszMkDocument)
        {
            // Replace with code to reload the file from pszMkDocument.
            return ((IPersistFileFormat)this).Load(pszMkDocument, 0, 0);
        }

        /// <summary>
        /// The untitled path is not stored. InitNew with myFormat always succeeds, and the caption
        /// is refreshed from the view model.
        /// </summary>
        int IVsPersistDocData.SetUntitledDocPath(string pszDocDataPath)
        {
            ((IPersistFileFormat)this).InitNew(myFormat);
            UpdateCaption();
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsPersistDocData Members
        /// <summary>
        /// This returns the factory GUID through IPersistFileFormat.GetClassID.
        /// </summary>
        int IVsPersistDocData.GetGuidEditorType(out Guid pClassID)
        {
            return((IPersistFileFormat)this).GetClassID(out pClassID);
        }

        int IVsPersistDocData.Close()
        {
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.IsDocDataReloadable(out int pfReloadable)
        {
            // Reports the document as reloadable, which lets the shell call LoadDocData again for
            // the same file.
            pfReloadable = 1;

            return VSConstants.S_OK;
        }

        int IVsPersistDocData.RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
        {
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.ReloadDocData(uint grfFlags)
        {
            return VSConstants.S_OK;
        }

        int IVsPersistDocData.OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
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

        #region IVsWindowFrameNotify Members (obsolete)

        /// <summary>
        /// The frame move, size, dock and show notifications are accepted and ignored.
        /// </summary>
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

        public int OnShow(int fShow)
        {
            return VSConstants.S_OK;
        }

        #endregion
    }
}
