using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using GaltaVan.Diagnostics;
using GaltaVan.Mvvm;
using GaltaVan.Profiler;
using GaltaVan.Profiler.Memory;
using GaltaVan.Profiler.VsIntegration;
using GaltaVan.Threading;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// How a Visual Studio build requested by the package ended.
    /// </summary>
    internal enum BuildProjectResult
    {
        /// <summary>
        /// The build ran and succeeded.
        /// </summary>
        Success,
        /// <summary>
        /// The build ran and failed or was cancelled.
        /// </summary>
        Fail,
        /// <summary>
        /// The build could not be started.
        /// </summary>
        InitializeFailed
    }

    /// <summary>
    /// Whether a Visual Studio project is profiled on its own or under the debugger.
    /// </summary>
    internal enum ProjectStartType
    {
        Normal,
        Debug
    }

    /// <summary>
    /// The package Visual Studio loads. It creates the profiler application, registers the
    /// profiler project editor, the projects tool window, the profiler service and the options
    /// pages, routes the profiler commands to the application, and tells the application about
    /// the solution, the builds and the debugger.
    /// </summary>
    /// <remarks>
    /// Nothing here needs Visual Studio until the package is sited: unsited, GetService answers
    /// null and every member below reports "nothing there" (no DTE, no solution, not building).
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [Guid("EC0E1DAD-7A4C-4CCE-AB78-9A9F56FE4B43")]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideEditorFactory(typeof(ProjectEditorFactory), 0)]
    [ProvideEditorExtension(typeof(ProjectEditorFactory), ProjectEditorPane.myExtension, 50)]
    [ProvideToolWindow(typeof(ProjectsToolWindow))]
    [ProvideService(typeof(IProfilerService))]
    [ProvideOptionPage(typeof(ProfilingLevelOptionsDialogPage), OptionsCategory, "Profiling Level", 0, 0, true)]
    [ProvideOptionPage(typeof(InstanceTrackingOptionsDialogPage), OptionsCategory, "Instance Tracking", 0, 0, true)]
    [ProvideOptionPage(typeof(GeneralOptionsDialogPage), OptionsCategory, "General", 0, 0, true)]
    [ProvideOptionPage(typeof(LaunchOptionsDialogPage), OptionsCategory, "Launch", 0, 0, true)]
    [ProvideOptionPage(typeof(CallStackSettingsDialogPage), OptionsCategory, "Call Stacks", 0, 0, true)]
    public sealed class MemProfilerVsPackage :
        Package,
        IVsSolutionEvents,
        IVsUpdateSolutionEvents,
        IVsDebuggerEvents
    {
        private const string OptionsCategory = "Profiler";

        /// <summary>
        /// Kind of web site projects; web application projects are recognised by their project
        /// type GUID instead.
        /// </summary>
        private static readonly Guid WebSiteProjectKind = new Guid("{E24C65DC-7377-472B-9ABA-BC803B73C61A}");
        private static readonly Guid WebApplicationProjectTypeGuid = new Guid("{349C5851-65DF-11DA-9384-00065B846F21}");

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-" + MethodInfo.GetCurrentMethod().DeclaringType.FullName);

        private static MemProfilerVsPackage s_instance;

        private VsProfilerApplication m_application;
        private readonly VsVersionServiceProvider m_versionServiceProvider = new VsVersionServiceProvider();
        private bool m_applicationEnded;

        private IVsSolution m_solution;
        private uint m_solutionEventsCookie;
        private IVsSolutionBuildManager2 m_buildManager;
        private uint m_updateSolutionEventsCookie;
        private IVsDebugger m_debugger;
        private uint m_debuggerEventsCookie;

        private bool m_isSolutionLoaded;
        private bool m_isBuilding;
        private DBGMODE m_debuggerMode = DBGMODE.DBGMODE_Design;

        /// <summary>
        /// The build started by BuildSolutionAsync or BuildProjectAsync that has not yet reported
        /// UpdateSolution_Done.
        /// </summary>
        private TaskCompletionSource<BuildProjectResult> m_pendingBuild;

        /// <summary>
        /// The package Visual Studio loaded; null until it is initialized.
        /// </summary>
        internal static MemProfilerVsPackage Instance
        {
            get { return s_instance; }
        }

        protected override void Initialize()
        {
            using (Logger.LogScope(dbgLogger, "Initialize"))
            {
                base.Initialize();

                s_instance = this;

                NativeLibraries.Init();
                try
                {
                    TemporaryFileManager.CleanupLeftOverFiles();
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;

                    dbgLogger.Warn("Failed to clean up left over temporary files.", ex);
                }

                m_application = new VsProfilerApplication(this);

                RegisterEditorFactory(new ProjectEditorFactory(m_application));

                IServiceContainer serviceContainer = this;
                serviceContainer.AddService(typeof(IProfilerService), CreateProfilerService, true);

                // Creating the page loads the stored symbol setting into DefaultSettings.
                GetDialogPage(typeof(GeneralOptionsDialogPage));

                AdviseEvents();
                AddCommands();
            }
        }

        /// <summary>
        /// The profiler service starts sessions for its callers, so, like every start, it is handed
        /// out only once the application has initialized; otherwise there is no service.
        /// </summary>
        private object CreateProfilerService(IServiceContainer container, Type serviceType)
        {
            if (serviceType == typeof(IProfilerService) && m_application.DoInitialize())
                return new ProfilerVsService(m_application, m_application.SessionFileManager);

            return null;
        }

        protected override int QueryClose(out bool canClose)
        {
            int hr = base.QueryClose(out canClose);
            if (canClose)
                EndApplication();

            return hr;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    UnadviseEvents();
                    EndApplication();

                    if (s_instance == this)
                        s_instance = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Makes the package's services reachable from the other classes of the assembly. Answers
        /// null for every service that is not there, and for all of them while the package is not
        /// sited.
        /// </summary>
        internal new object GetService(Type serviceType)
        {
            return base.GetService(serviceType);
        }

        /// <summary>
        /// The Visual Studio automation object; null while unsited.
        /// </summary>
        internal DTE DTE
        {
            get { return GetService(typeof(SDTE)) as DTE; }
        }

        internal IVsSolutionBuildManager2 SolutionBuilderManager
        {
            get { return GetService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager2; }
        }

        /// <summary>
        /// The version of the running Visual Studio, for example 17.0; 0.0 when it cannot be
        /// read.
        /// </summary>
        internal Version DevEnvVersion
        {
            get
            {
                DTE dte = DTE;
                if (dte != null)
                {
                    try
                    {
                        Version version;
                        if (Version.TryParse(dte.Version, out version))
                            return version;
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionManager.IsFatalException(ex))
                            throw;

                        dbgLogger.Warn("Failed to read the Visual Studio version.", ex);
                    }
                }
                return new Version(0, 0);
            }
        }

        internal VsVersionServiceProvider VsVersionServiceProvider
        {
            get { return m_versionServiceProvider; }
        }

        internal bool IsSolutionLoaded
        {
            get { return m_isSolutionLoaded; }
        }

        internal bool IsBuilding
        {
            get { return m_isBuilding; }
        }

        /// <summary>
        /// True while the debugger is stopped at a break.
        /// </summary>
        internal bool IsStoppedAtDbgBreak
        {
            get { return m_debuggerMode == DBGMODE.DBGMODE_Break; }
        }

        /// <summary>
        /// The id of the debugger's current process; 0 when there is none.
        /// </summary>
        internal int GetCurrentDbgProcessId()
        {
            DTE dte = DTE;
            if (dte != null)
            {
                try
                {
                    EnvDTE.Process process = dte.Debugger.CurrentProcess;
                    if (process != null)
                        return process.ProcessID;
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;

                    dbgLogger.Warn("Failed to read the current debugger process.", ex);
                }
            }
            return 0;
        }

        /// <summary>
        /// True when the debugger is attached to the process with the given id.
        /// </summary>
        internal bool IsDebuggingProcess(int processId)
        {
            DTE dte = DTE;
            if (dte != null)
            {
                try
                {
                    foreach (EnvDTE.Process process in dte.Debugger.DebuggedProcesses)
                    {
                        if (process.ProcessID == processId)
                            return true;
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;

                    dbgLogger.Warn("Failed to read the debugged processes.", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// The startup projects of the open solution; null when no solution is open or it has no
        /// startup project.
        /// </summary>
        internal Project[] GetStartupProjects()
        {
            DTE dte = DTE;
            if (dte == null)
                return null;

            try
            {
                Solution solution = dte.Solution;
                if (solution == null || !solution.IsOpen)
                    return null;

                Array names = solution.SolutionBuild.StartupProjects as Array;
                if (names == null)
                    return null;

                List<Project> projects = new List<Project>();
                foreach (object name in names)
                {
                    string uniqueName = name as string;
                    if (string.IsNullOrEmpty(uniqueName))
                        continue;

                    try
                    {
                        Project project = solution.Item(uniqueName);
                        if (project != null)
                            projects.Add(project);
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionManager.IsFatalException(ex))
                            throw;

                        dbgLogger.Warn("Startup project '" + uniqueName + "' not found in the solution.", ex);
                    }
                }

                return projects.Count > 0 ? projects.ToArray() : null;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to read the startup projects.", ex);
                return null;
            }
        }

        /// <summary>
        /// The one project selected in Solution Explorer, if it is a web project (web site or web
        /// application) and webProject is true, or it is not one and webProject is false;
        /// otherwise null.
        /// </summary>
        internal Project GetSelectedProject(bool webProject)
        {
            DTE dte = DTE;
            if (dte == null)
                return null;

            try
            {
                Array selected = dte.ActiveSolutionProjects as Array;
                if (selected == null || selected.Length != 1)
                    return null;

                Project project = selected.GetValue(0) as Project;
                if (project == null)
                    return null;

                return IsWebProject(project) == webProject ? project : null;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to read the selected project.", ex);
                return null;
            }
        }

        private bool IsWebProject(Project project)
        {
            Guid kind;
            if (Guid.TryParse(project.Kind, out kind) && kind == WebSiteProjectKind)
                return true;

            return Array.IndexOf(GetProjectTypeGuids(project), WebApplicationProjectTypeGuid) >= 0;
        }

        /// <summary>
        /// The properties of the project's active configuration; null when the project has none.
        /// A failure to read them returns null, or is thrown when throwOnError is set.
        /// </summary>
        internal EnvDTE.Properties GetProjectBuildProperties(Project project, bool throwOnError)
        {
            try
            {
                Configuration config = GetActiveConfiguration(project);
                return config != null ? config.Properties : null;
            }
            catch (Exception ex)
            {
                if (throwOnError || ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to read the project build properties.", ex);
                return null;
            }
        }

        /// <summary>
        /// The project's active configuration; null when the project has no configurations.
        /// </summary>
        internal static Configuration GetActiveConfiguration(Project project)
        {
            if (project == null)
                return null;

            try
            {
                ConfigurationManager configurationManager = project.ConfigurationManager;
                return configurationManager != null ? configurationManager.ActiveConfiguration : null;
            }
            catch (Exception ex)
            {
                // Projects without configurations throw from ActiveConfiguration.
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                return null;
            }
        }

        /// <summary>
        /// The solution's hierarchy object of the automation project; null when it is not found.
        /// </summary>
        internal IVsProject GetVsProject(Project project)
        {
            IVsSolution solution = GetService(typeof(SVsSolution)) as IVsSolution;
            if (solution == null || project == null)
                return null;

            try
            {
                IVsHierarchy hierarchy;
                if (ErrorHandler.Succeeded(solution.GetProjectOfUniqueName(project.UniqueName, out hierarchy)))
                    return hierarchy as IVsProject;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to find the project hierarchy.", ex);
            }
            return null;
        }

        /// <summary>
        /// The project's active configuration as the build manager sees it; null when there is
        /// none.
        /// </summary>
        internal IVsProjectCfg GetProjectConfiguration(IVsProject project)
        {
            IVsSolutionBuildManager2 buildManager = SolutionBuilderManager;
            IVsHierarchy hierarchy = project as IVsHierarchy;
            if (buildManager == null || hierarchy == null)
                return null;

            IVsProjectCfg[] configs = new IVsProjectCfg[1];
            if (ErrorHandler.Succeeded(buildManager.FindActiveProjectCfg(IntPtr.Zero, IntPtr.Zero, hierarchy, configs)))
                return configs[0];

            return null;
        }

        /// <summary>
        /// The project's type GUIDs, flavours included; the project kind alone when the project
        /// is not aggregatable. Never null.
        /// </summary>
        internal Guid[] GetProjectTypeGuids(Project project)
        {
            if (project == null)
                return new Guid[0];

            string typeGuids = null;
            try
            {
                IVsAggregatableProject aggregatable = GetVsProject(project) as IVsAggregatableProject;
                if (aggregatable == null || ErrorHandler.Failed(aggregatable.GetAggregateProjectTypeGuids(out typeGuids)))
                    typeGuids = null;

                if (string.IsNullOrEmpty(typeGuids))
                    typeGuids = project.Kind;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to read the project type GUIDs.", ex);
            }

            List<Guid> result = new List<Guid>();
            if (typeGuids != null)
            {
                foreach (string part in typeGuids.Split(';'))
                {
                    Guid guid;
                    if (Guid.TryParse(part.Trim(), out guid))
                        result.Add(guid);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Builds the solution's active configuration, deploying as well when deploy is set. The
        /// task completes when Visual Studio reports that the build is done.
        /// </summary>
        internal Task<BuildProjectResult> BuildSolutionAsync(bool deploy)
        {
            return StartBuildAsync(buildManager => buildManager.StartSimpleUpdateSolutionConfiguration(
                GetBuildFlags(deploy), (uint)VSSOLNBUILDQUERYRESULTS.VSSBQR_OUTOFDATE_QUERY_YES, 0));
        }

        /// <summary>
        /// Builds the project (and what it depends on) in its active configuration, deploying as
        /// well when deploy is set. The task completes when Visual Studio reports that the build
        /// is done.
        /// </summary>
        internal Task<BuildProjectResult> BuildProjectAsync(Project project, bool deploy)
        {
            IVsHierarchy hierarchy = GetVsProject(project) as IVsHierarchy;
            if (hierarchy == null)
                return Task.FromResult(BuildProjectResult.InitializeFailed);

            return StartBuildAsync(buildManager => buildManager.StartSimpleUpdateProjectConfiguration(
                hierarchy, null, null, GetBuildFlags(deploy), (uint)VSSOLNBUILDQUERYRESULTS.VSSBQR_OUTOFDATE_QUERY_YES, 0));
        }

        private static uint GetBuildFlags(bool deploy)
        {
            uint flags = (uint)VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_BUILD;
            if (deploy)
                flags |= (uint)VSSOLNBUILDUPDATEFLAGS.SBF_OPERATION_DEPLOY;
            return flags;
        }

        /// <summary>
        /// InitializeFailed when there is no build manager, its events are not followed, a build
        /// is already running, or the build does not start.
        /// </summary>
        private Task<BuildProjectResult> StartBuildAsync(Func<IVsSolutionBuildManager2, int> start)
        {
            IVsSolutionBuildManager2 buildManager = m_buildManager;
            if (buildManager == null || m_updateSolutionEventsCookie == 0 || m_pendingBuild != null)
                return Task.FromResult(BuildProjectResult.InitializeFailed);

            try
            {
                int busy;
                if (ErrorHandler.Failed(buildManager.QueryBuildManagerBusy(out busy)) || busy != 0)
                    return Task.FromResult(BuildProjectResult.InitializeFailed);

                // Set before the start, as Visual Studio may report the end before it returns.
                TaskCompletionSource<BuildProjectResult> pendingBuild =
                    new TaskCompletionSource<BuildProjectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                m_pendingBuild = pendingBuild;

                if (ErrorHandler.Failed(start(buildManager)))
                {
                    if (m_pendingBuild == pendingBuild)
                        m_pendingBuild = null;
                    pendingBuild.TrySetResult(BuildProjectResult.InitializeFailed);
                }
                return pendingBuild.Task;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to start the build.", ex);
                m_pendingBuild = null;
                return Task.FromResult(BuildProjectResult.InitializeFailed);
            }
        }

        private void EndApplication()
        {
            if (m_application != null && !m_applicationEnded)
            {
                m_applicationEnded = true;
                m_application.NotifyApplicationEnded();
            }
        }

        #region Events of the solution, the builds and the debugger

        private void AdviseEvents()
        {
            m_solution = GetService(typeof(SVsSolution)) as IVsSolution;
            if (m_solution != null)
            {
                m_solution.AdviseSolutionEvents(this, out m_solutionEventsCookie);

                object isOpen;
                if (ErrorHandler.Succeeded(m_solution.GetProperty((int)__VSPROPID.VSPROPID_IsSolutionOpen, out isOpen)) && isOpen is bool)
                    m_isSolutionLoaded = (bool)isOpen;
            }

            m_buildManager = SolutionBuilderManager;
            if (m_buildManager != null)
            {
                m_buildManager.AdviseUpdateSolutionEvents(this, out m_updateSolutionEventsCookie);

                int busy;
                if (ErrorHandler.Succeeded(m_buildManager.QueryBuildManagerBusy(out busy)))
                    m_isBuilding = busy != 0;
            }

            m_debugger = GetService(typeof(SVsShellDebugger)) as IVsDebugger;
            if (m_debugger != null)
            {
                m_debugger.AdviseDebuggerEvents(this, out m_debuggerEventsCookie);

                DBGMODE[] mode = new DBGMODE[1];
                if (ErrorHandler.Succeeded(m_debugger.GetMode(mode)))
                    m_debuggerMode = WithoutEnc(mode[0]);
            }
        }

        private void UnadviseEvents()
        {
            if (m_solution != null && m_solutionEventsCookie != 0)
                m_solution.UnadviseSolutionEvents(m_solutionEventsCookie);
            m_solutionEventsCookie = 0;
            m_solution = null;

            if (m_buildManager != null && m_updateSolutionEventsCookie != 0)
                m_buildManager.UnadviseUpdateSolutionEvents(m_updateSolutionEventsCookie);
            m_updateSolutionEventsCookie = 0;
            m_buildManager = null;

            if (m_debugger != null && m_debuggerEventsCookie != 0)
                m_debugger.UnadviseDebuggerEvents(m_debuggerEventsCookie);
            m_debuggerEventsCookie = 0;
            m_debugger = null;
        }

        /// <summary>
        /// Drops the edit-and-continue bit, which may accompany any mode.
        /// </summary>
        private static DBGMODE WithoutEnc(DBGMODE mode)
        {
            return (DBGMODE)((int)mode & ~(int)DBGMODE.DBGMODE_EncMask);
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            m_isSolutionLoaded = true;
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            m_isSolutionLoaded = false;
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Begin(ref int pfCancelUpdate)
        {
            m_isBuilding = true;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Ends every build, whoever started it; a build the package started completes its task.
        /// </summary>
        int IVsUpdateSolutionEvents.UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
        {
            m_isBuilding = false;

            TaskCompletionSource<BuildProjectResult> pendingBuild = m_pendingBuild;
            m_pendingBuild = null;
            if (pendingBuild != null)
                pendingBuild.TrySetResult(fSucceeded != 0 && fCancelCommand == 0 ? BuildProjectResult.Success : BuildProjectResult.Fail);

            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_StartUpdate(ref int pfCancelUpdate)
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.UpdateSolution_Cancel()
        {
            return VSConstants.S_OK;
        }

        int IVsUpdateSolutionEvents.OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
        {
            return VSConstants.S_OK;
        }

        int IVsDebuggerEvents.OnModeChange(DBGMODE dbgmodeNew)
        {
            m_debuggerMode = WithoutEnc(dbgmodeNew);
            return VSConstants.S_OK;
        }

        #endregion

        #region Commands

        /// <summary>
        /// One command for each profiler command the application handles, in the package's
        /// command set.
        /// </summary>
        private void AddCommands()
        {
            OleMenuCommandService commandService = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (commandService == null)
                return;

            VsProfilerApplication application = m_application;

            AddCommand(commandService, PkgCmdIDList.IDC_START_PROJECT, () => application.ViewModel.StartVsProjectCommandData);
            AddCommand(commandService, PkgCmdIDList.IDC_DEBUG_PROJECT, () => application.ViewModel.DebugVsProjectCommandData);
            AddCommand(commandService, PkgCmdIDList.IDC_START_SELECTED_PROJECT, () => application.ViewModel.StartSelectedVsProjectCommandData);
            AddCommand(commandService, PkgCmdIDList.IDC_DEBUG_SELECTED_PROJECT, () => application.ViewModel.DebugSelectedVsProjectCommandData);
            AddCommand(commandService, PkgCmdIDList.IDC_START_SELECTED_WEBPROJECT, () => application.ViewModel.StartSelectedVsWebProjectCommandData);
            AddCommand(commandService, PkgCmdIDList.IDC_DEBUG_SELECTED_WEBPROJECT, () => application.ViewModel.DebugSelectedVsWebProjectCommandData);
            AddCommand(commandService, PkgCmdIDList.IDC_START_PROJECT_ACTIVE, () => application.ViewModel.StartProjectActiveCommandData);

            AddCommand(commandService, (int)PkgCmdIDList.IDC_SHOW_PROJECT, () => application.ShowProjectsWindow(), null);
            AddCommand(commandService, PkgCmdIDList.IDC_NEW_SESSION, () =>
                {
                    // Like the editor factory, a session document is only created once the
                    // application has initialized.
                    if (application.DoInitialize())
                        application.CreateView();
                }, null);
            AddCommand(commandService, (int)PkgCmdIDList.IDC_RESET_LAYOUT, () => application.ResetLayout(), null);
            AddCommand(commandService, PkgCmdIDList.IDC_COLLECT,
                () => application.CollectSnapshotAsync(null, null, null, SnapshotCollection.Full).Forget(), null);
            AddCommand(commandService, PkgCmdIDList.IDC_COLLECT_PEAK_SNAPSHOT, () => application.CollectPeakSnapshot(null), null);
            AddCommand(commandService, (int)PkgCmdIDList.IDC_PROFILE_TESTS, () =>
                {
                    // Profiling tests starts a session, so, like a new session, it waits until
                    // the application has initialized.
                    if (application.DoInitialize())
                        application.SetRunTestsUnderProfiler(!application.RunTestsUnderProfiler);
                },
                command => command.Checked = application.RunTestsUnderProfiler);
        }

        /// <summary>
        /// A command run by a command data of the view model: enabled when it can execute, shown
        /// when it is visible.
        /// </summary>
        private void AddCommand(OleMenuCommandService commandService, int commandId, Func<NewCommandData> getCommandData)
        {
            AddCommand(commandService, commandId,
                () =>
                {
                    NewCommandData commandData = getCommandData();
                    if (commandData != null)
                        commandData.Execute(null);
                },
                command =>
                {
                    NewCommandData commandData = getCommandData();
                    // CanExecute runs first, as it updates Visible.
                    command.Enabled = commandData != null && commandData.CanExecute(null);
                    command.Visible = commandData == null || commandData.Visible;
                });
        }

        /// <summary>
        /// A command that runs execute; queryStatus, when given, updates the command before it is
        /// shown. Errors are reported, not thrown to the shell.
        /// </summary>
        private void AddCommand(OleMenuCommandService commandService, int commandId, Action execute, Action<OleMenuCommand> queryStatus)
        {
            CommandID id = new CommandID(GuidList.guidMemProfilerVSPackageCmdSet, commandId);
            OleMenuCommand command = new OleMenuCommand(
                (sender, e) =>
                {
                    try
                    {
                        execute();
                    }
                    catch (Exception ex)
                    {
                        dbgLogger.Error("Command " + commandId + " failed.", ex);
                        ExceptionManager.UnexpectedException(ex);
                    }
                },
                id);

            if (queryStatus != null)
            {
                command.BeforeQueryStatus += (sender, e) =>
                {
                    try
                    {
                        queryStatus((OleMenuCommand)sender);
                    }
                    catch (Exception ex)
                    {
                        if (ExceptionManager.IsFatalException(ex))
                            throw;

                        dbgLogger.Error("Status of command " + commandId + " failed.", ex);
                    }
                };
            }

            commandService.AddCommand(command);
        }

        #endregion
    }
}
