/*
 * Runs the profiler inside Visual Studio and turns its start, debug and associated-project
 * commands into profiling sessions. A command goes through DoInitialize and an edition check to
 * BeginProfileProjects. That method reads DTE properties to build one ProfileProcessStartInfo per
 * project, builds the solution or the projects asynchronously, and hands the infos to
 * FinishProfileProject, which creates an editor-pane view and starts the session. Views live as
 * documents, and AssignCurrentView tracks the active one. A test-runner client, loaded by Visual
 * Studio version, shares a hidden test session whose connector pipe name is pushed to it. That
 * state is cleared when the session stops.
 */
namespace GaltaVan.NetMemProfiler.VsIntegration
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Windows;

    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.Win32;
    using GaltaVan.Collections;
    using GaltaVan.Diagnostics;
    using GaltaVan.Mvvm;
    using GaltaVan.NetMemProfiler.Licensing;
    using GaltaVan.NetMemProfiler.Presenters;
    using GaltaVan.NetMemProfiler.UI;
    using GaltaVan.NetMemProfiler.Updates;
    using GaltaVan.NetMemProfiler.ViewModels;
    using GaltaVan.Profiler;
    using GaltaVan.Profiler.Memory;
    using GaltaVan.Profiler.Presenters;
    using GaltaVan.Profiler.RealTime.Presenters;
    using GaltaVan.Profiler.Remote;
    using GaltaVan.Profiler.Remote.Client;
    using GaltaVan.Profiler.VsIntegration;
    using GaltaVan.Profiler.VsIntegration.NmpTestRunner;
    using GaltaVan.Threading;
    using GaltaVan.UI;

    /// <summary>
    /// The profiler application hosted inside Visual Studio.
    /// </summary>
    internal class VsProfilerApplication : ProfilerApplicationImpl
    {
        /// <summary>
        /// Stores the package, creates a hidden WinForms form and reads its Handle, which makes
        /// WinForms create the native window at once; the handle is kept in hInvokeForm. The
        /// constructor then publishes itself as the singleton and binds the commands. m_package is
        /// assigned before InitCommandBindings because the bound lambdas read it each time a
        /// command runs or is queried.
        /// </summary>
        internal VsProfilerApplication(MemProfilerVsPackage package)
            : base()
        {
            m_package = package;

            m_invokeForm = new System.Windows.Forms.Form();
            m_invokeForm.Visible = false;

            hInvokeForm = m_invokeForm.Handle;

            // Each construction overwrites the singleton, so Instance returns the most recently
            // constructed application.
            s_instance = this;

            InitCommandBindings();
        }

        private static Regex urlRegEx = new Regex(
            @"^(http|https)://([^/:]+)(?:\:(\d+))?((?:/[^:/]+)+)/?",
            RegexOptions.IgnoreCase);

        internal static readonly ILogger StdLogger = LoggerManager.GetLogger("$Standard");
        /// <summary>
        /// Receives the failure and scope logging of this class; errors that are only logged here
        /// do not reach the user.
        /// </summary>
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger("-GaltaVan.NetMemProfiler.VsIntegration.VsProfilerApplication");

        /// <summary>
        /// These project type GUIDs are compared against the list returned by
        /// Package.GetProjectTypeGuids in IsWebApplication, IsSilverlightApplication,
        /// IsFSharpApplication and IsAzureProject; a project is matched when its list contains the
        /// value.
        /// </summary>
        private static readonly Guid WebApplicationProjectTypeGuid = new Guid("{349C5851-65DF-11DA-9384-00065B846F21}");
        private static readonly Guid SilverlightApplicationProjectTypeGuid = new Guid("{A1591282-1198-4647-A2B1-27E5FF5F6F3B}");
        private static readonly Guid FSharpApplicationProjectTypeGuid = new Guid("{F2A71F9B-5D33-465A-A702-920D77279786}");
        /// <summary>
        /// IsWinStoreApplication treats a project as a store app when its type GUID list contains
        /// either entry of this array.
        /// </summary>
        private static readonly Guid[] WinStoreAppProjectTypeGuids = new Guid[] 
        {
            // C++
            new Guid("{BC8A1FFA-BEE3-4634-8014-F334798102B3}"),
            // C#
            new Guid("{A5A43C5B-DE2A-4C0C-9213-0A381AF9435A}")
        };
        private static readonly Guid AzureProjectTypeGuid = new Guid("{CC5FD16D-436D-48AD-A40C-5A424C6E3E79}");

        /// <summary>
        /// Exposes help through the Visual Studio help service of the owning package.
        /// ShowHelpContents does nothing. ShowHelpTopic looks the service up on every call, so
        /// there is no cached state beyond the owner reference.
        /// </summary>
        private sealed class HelpProviderImpl : IHelpProvider
        {
            private VsProfilerApplication m_owner;

            internal HelpProviderImpl(VsProfilerApplication owner)
            {
                m_owner = owner;
            }

            public void ShowHelpContents()
            {
            }

            public void ShowHelpTopic(string topicId)
            {
                // The 'as' cast yields null when the service is missing or is not a Help2, and the
                // topic is then silently not shown.
                Microsoft.VisualStudio.VSHelp80.Help2 help = m_owner.m_package.GetService(typeof(Microsoft.VisualStudio.VSHelp.SVsHelp)) as Microsoft.VisualStudio.VSHelp80.Help2;
                if ( null != help )
                    help.DisplayTopicFromF1Keyword(topicId);
            }
        }

        /// <summary>
        /// Wraps a raw window handle so it can be passed wherever WinForms expects an IWin32Window
        /// owner; the handle is returned unchanged.
        /// </summary>
        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            private IntPtr hWnd;

            internal Win32Window(IntPtr hWnd)
            {
                this.hWnd = hWnd;
            }

            #region IWin32Window Members

            public IntPtr Handle
            {
                get {return hWnd;}
            }

            #endregion
        }

        /// <summary>
        /// Holds DTE property names, not values. The two static instances below map the same roles
        /// to the names used by web site projects and by web application projects, and
        /// ExtractWebProject2StartInfo chooses one of them.
        /// </summary>
        private class WebSiteProperties
        {
            internal string BrowseUrl;
            public string DynamicPort;
            public string ServerPort;
            public string FullPath;
            internal string StartAction;
            internal string StartPage;
        }

        /// <summary>
        /// The singleton instance of the profiler application.
        /// </summary>
        private static VsProfilerApplication s_instance;

        /// <summary>
        /// Every DTE, shell service, build and project lookup in this class goes through this
        /// package.
        /// </summary>
        private MemProfilerVsPackage m_package;

        /// <summary>
        /// Changed only by AssignCurrentView; the CurrentView setter activates a document but does
        /// not write this field.
        /// </summary>
        private ProfilerMainPresenter m_currentView = null;

        private System.Windows.Forms.Form m_invokeForm = null;
        private IntPtr hInvokeForm;

        /// <summary>
        /// Set to true by the first DoInitialize call even when that call fails, so initialization
        /// is never retried; canRun caches the outcome that later calls return.
        /// </summary>
        private bool initialized = false;
        private bool canRun = false;

        /// <summary>
        /// testSessionPresenter and activeTestSession are filled by InitTestSession and reset to
        /// null by testSession_StateChanged when the test session stops.
        /// </summary>
        private ProfilerMainPresenter testSessionPresenter;
        private ActiveSession activeTestSession;
        /// <summary>
        /// Read from the test session after it starts and passed to the test-runner client together
        /// with the profiler callback CLSID.
        /// </summary>
        private string connectorPipeName;
        /// <summary>
        /// Created at most once by InitTestRunnerClient from a version-specific assembly; a failed
        /// attempt leaves it null so a later call tries again.
        /// </summary>
        private NmpTestRunnerClient testRunnerClient;
        private bool runTestsUnderProfiler;

        /// <summary>
        /// Property names read from web site projects.
        /// </summary>
        private static readonly WebSiteProperties WebSiteProps = new WebSiteProperties()
            {
                BrowseUrl = "BrowseURL",
                DynamicPort = "EnableVsWebServerDynamicPort",
                ServerPort = "VsWebServerPort",
                FullPath = "FullPath",
                StartAction = "StartAction",
                StartPage = "StartPage",
            };
        /// <summary>
        /// Property names read from web application projects, most with a "WebApplication." prefix;
        /// FullPath is the same name in both sets.
        /// </summary>
        private static readonly WebSiteProperties WebAppProps = new WebSiteProperties()
            {
                BrowseUrl = "WebApplication.BrowseURL",
                DynamicPort = "WebApplication.AutoAssignPort",
                ServerPort = "WebApplication.DevelopmentServerPort",
                FullPath = "FullPath",
                StartAction = "WebApplication.DebugStartAction",
                StartPage = "WebApplication.StartPageUrl",
            };                             

        /// <summary>
        /// Buffer length, in characters, for the folder name that BrowseFolder receives from the
        /// shell dialog.
        /// </summary>
        private const int MAX_PATH = 260;

        /// <summary>
        /// Argument names looked up as "/name:" in the development server command line by
        /// ExtractIisExpressArgument.
        /// </summary>
        private const string IisExpressSiteArg = "site";
        private const string IisExpressConfigArg = "config";
        private const string IisExpressAppPoolArg = "apppool";

        /// <summary>
        /// CheckStartLocalProject rejects a project whose OutputType property converts to this
        /// value.
        /// </summary>
        private const int OutputTypeLibrary = 2;

        /// <summary>
        /// GetValidPageName compares a lowercased file extension against these entries to decide
        /// whether a file can be requested as a page.
        /// </summary>
        internal static readonly string[] ValidPageExtensions = new string[] { ".aspx", ".asp", ".asmx", ".html", ".htm" };

        /// <summary>
        /// Binds seven view-model commands, each pairing an execute lambda with a can-execute
        /// lambda. The startup-project commands pass profilingSolution true, and the
        /// selected-project commands pass false. The web variants ask GetSelectedProject for a web
        /// project, since they pass true. Each lambda asks the package again, so the project used
        /// is the one current when the command runs, not when it was bound.
        /// </summary>
        private void InitCommandBindings()
        {
            ViewModel.StartVsProjectCommandData = new NewCommandData(
                cd => this.StartProjects(m_package.GetStartupProjects(), true, ProjectStartType.Normal),
                cd => this.CanStartProject(m_package.GetStartupProjects(), ProjectStartType.Normal, cd)
                );

            ViewModel.DebugVsProjectCommandData = new NewCommandData(
                cd => this.StartProjects(m_package.GetStartupProjects(), true, ProjectStartType.Debug),
                cd => this.CanStartProject(m_package.GetStartupProjects(), ProjectStartType.Debug, cd)
                );

            ViewModel.StartSelectedVsProjectCommandData = new NewCommandData(
                cd => this.StartProject(m_package.GetSelectedProject(false), false, ProjectStartType.Normal),
                cd => this.CanStartProject(m_package.GetSelectedProject(false), ProjectStartType.Normal, cd));

            ViewModel.DebugSelectedVsProjectCommandData = new NewCommandData(
                cd => this.StartProject(m_package.GetSelectedProject(false), false, ProjectStartType.Debug),
                cd => this.CanStartProject(m_package.GetSelectedProject(false), ProjectStartType.Debug, cd)
                );

            ViewModel.StartSelectedVsWebProjectCommandData = new NewCommandData(
                cd => this.StartProject(m_package.GetSelectedProject(true), false, ProjectStartType.Normal),
                cd => this.CanStartProject(m_package.GetSelectedProject(true), ProjectStartType.Normal, cd)
                );

            ViewModel.DebugSelectedVsWebProjectCommandData = new NewCommandData(
                cd => this.StartProject(m_package.GetSelectedProject(true), false, ProjectStartType.Debug),
                cd => this.CanStartProject(m_package.GetSelectedProject(true), ProjectStartType.Debug, cd)
                );

            ViewModel.StartProjectActiveCommandData = new NewCommandData(
                cd => this.StartAssociatedProfilerProject(m_package.GetStartupProjects(), ProjectStartType.Normal),
                cd => this.UpdateStartAssociatedProfilerProject(m_package.GetStartupProjects(), cd)
                );
        }

        internal bool IsInitialized
        {
            get { return initialized; }
        }
        
        /// <summary>
        /// Runs its body only once. initialized is set first, so a failing first run makes every
        /// later call return the cached false. On success, the test-runner client is created with
        /// throwOnError false, so a missing client assembly is only logged, and
        /// ApplicationStarted(true) is then raised. StartProjects and
        /// StartAssociatedProfilerProject call this before doing any work.
        /// </summary>
        internal bool DoInitialize()
        {
            if( !initialized )
            {
                initialized = true;

                canRun = true;
                // The result of this call alone decides canRun. The lambda handed to it calls
                // UpdateChecker.CheckForUpdates.
                if( !A.HR.S( this.DialogService, false, false, () => { UpdateChecker.CheckForUpdates(); } ) )
                {
                    canRun = false;
                }

                if( canRun )
                {
                    this.InitTestRunnerClient( false );
                    ApplicationStarted(true);
                }
            }

            return canRun;
        }

        /// <summary>
        /// Only the Basic edition fails this check; it gets a warning box and false, while every
        /// other edition returns true without any UI.
        /// </summary>
        internal bool ValidateProfessional()
        {
            if( ProfilerSettings.Edition == ProfilerEdition.Basic )
            {
                DialogService.ShowMessage("This feature is only available in the Professional and Enterprise edition of .NET Memory Profiler.",
                    ".NET Memory Profiler", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stricter than ValidateProfessional: any edition other than Enterprise gets the warning
        /// and false.
        /// </summary>
        internal bool ValidateEnterprise()
        {
            if( ProfilerSettings.Edition != ProfilerEdition.Enterprise )
            {
                DialogService.ShowMessage("This feature is only available in the Enterprise edition of .NET Memory Profiler.",
                    ".NET Memory Profiler", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Wraps the single project in an array; a null project returns false before DoInitialize
        /// runs, so nothing is initialized.
        /// </summary>
        private bool StartProject( EnvDTE.Project project, bool profilingSolution, ProjectStartType startType )
        {
            if ( null != project )
            {
                return StartProjects( new EnvDTE.Project[] {project}, profilingSolution, startType );
            }
            return false;
        }

        /// <summary>
        /// Returns false only when a Debug start is refused by ValidateProfessional, and true
        /// otherwise, including when DoInitialize fails. BeginProfileProjects is async void, so the
        /// result says nothing about the build or the launch. Symbols load unless the active
        /// profiler project's setting, or the default setting when no profiler project is open, is
        /// SymbolLoad.Disable.
        /// </summary>
        private bool StartProjects( EnvDTE.Project[] projects, bool profilingSolution, ProjectStartType startType )
        {
            if( DoInitialize() )
            {
                if( startType == ProjectStartType.Debug )
                {
                    if( !ValidateProfessional() )
                        return false;
                }
                SymbolLoad symLoadValue = DefaultSettings.LoadSymbols;

                ProfilerProject activeProject = this.ActiveProject;
                if (activeProject != null)
                    symLoadValue = activeProject.Settings.LoadSymbols;

                BeginProfileProjects(projects, profilingSolution, null,
                    new SessionStartSettings() { LoadSymbols = symLoadValue != SymbolLoad.Disable, Project = activeProject }, startType);
            }

            return true;
        }

        /// <summary>
        /// Starts whatever the active profiler project describes and needs at least the
        /// Professional edition. VsProject builds and profiles the package's startup projects, and
        /// None and VsSolution do nothing. Any other profiling type goes to LaunchFromProject with
        /// no view, so a new view is created there. Without an active profiler project nothing
        /// happens.
        /// </summary>
        private void StartAssociatedProfilerProject( EnvDTE.Project[] projects, ProjectStartType startType )
        {
            if( DoInitialize() )
            {
                if( !ValidateProfessional() )
                    return;

                ProfilerProject activeProject = this.ActiveProject;

                if( activeProject != null )
                {
                    SymbolLoad symLoadValue = activeProject.Settings.LoadSymbols;
                    switch (activeProject.StartInfo.ProfilingType)
                    {
                        case ProfilingType.None:
                        case ProfilingType.VsSolution:
                            break;
                        case ProfilingType.VsProject:
                            BeginProfileProjects(m_package.GetStartupProjects(), true, null,
                                new SessionStartSettings() { Project = activeProject, LoadSymbols = symLoadValue != SymbolLoad.Disable }, ProjectStartType.Normal);
                            break;
                        default:
                            this.LaunchFromProject(activeProject, null);
                            break;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Visibility follows whether a solution is loaded even when project is null; a null
        /// project then returns false without reaching the array overload.
        /// </summary>
        private bool CanStartProject( EnvDTE.Project project, ProjectStartType startType, NewCommandData cmdData)
        {
            if (cmdData != null)
            {
                cmdData.Visible = Package.IsSolutionLoaded;
            }

            if (project == null)
                return false;

            return CanStartProject(new EnvDTE.Project[] { project }, startType, cmdData);
        }

        /// <summary>
        /// The edition is only checked once the application is initialized, so before DoInitialize
        /// has run a Debug start can report true under Basic. A null array or a running build gives
        /// false; an empty array gives true.
        /// </summary>
        private bool CanStartProject(EnvDTE.Project[] project, ProjectStartType startType, NewCommandData cmdData)
        {
            if (cmdData != null)
            {
                cmdData.Visible = Package.IsSolutionLoaded;
            }

            if( initialized )
            {
                bool isProfessional = ProfilerSettings.Edition >= ProfilerEdition.Professional;
                if( startType == ProjectStartType.Debug && !isProfessional )
                    return false;
            }

            if( project == null || m_package.IsBuilding )
                return false;

            return true;
        }

        /// <summary>
        /// Marks the update as handled, then hides a Debug command for editions below Professional
        /// once initialized. With no project or during a build it hides the command only when no
        /// solution is loaded, and otherwise leaves Enabled untouched. In every other case it
        /// enables the command.
        /// </summary>
        private void UpdateStartProject(EnvDTE.Project project, ProjectStartType startType, UpdateUICommandEventArgs updateArgs )
        {
            updateArgs.Handled = true;
            if( initialized )
            {
                bool isProfessional = ProfilerSettings.Edition >= ProfilerEdition.Professional;
                if( startType == ProjectStartType.Debug && !isProfessional )
                {
                    updateArgs.CommandUpdater.Visible = false;
                    return;
                }
            }

            if( project == null || m_package.IsBuilding )
            {
                if( !Package.IsSolutionLoaded )
                    updateArgs.CommandUpdater.Visible = false;
                return;
            }

            updateArgs.CommandUpdater.Enabled = true;
        }

        /// <summary>
        /// Gates the start-associated-project command. Below Professional, or with no active
        /// profiler project, it returns false. For VsSolution or VsProject profiling types it needs
        /// at least one startup project, so null or an empty array disables it. Every other
        /// profiling type enables it.
        /// </summary>
        private bool UpdateStartAssociatedProfilerProject(EnvDTE.Project[] vsProjects, NewCommandData commandData)
        {
            if (ProfilerSettings.Edition < ProfilerEdition.Professional)
                return false;

            bool enableStartProjectActiveCommand = false;
            ProfilerProject activeProject = this.ActiveProject;
            if (activeProject != null)
            {
                if (activeProject.StartInfo.ProfilingType == ProfilingType.VsSolution
                    || activeProject.StartInfo.ProfilingType == ProfilingType.VsProject)
                {
                    enableStartProjectActiveCommand = vsProjects != null && vsProjects.Length > 0;
                }
                else
                    enableStartProjectActiveCommand = true;
            }
            return enableStartProjectActiveCommand;
        }

        /// <summary>
        /// Unlike UpdateStartProject, this looks up the selected web project itself. During a
        /// build, a selected project keeps the command visible (Visible = true) but does not enable
        /// it; with no selection the command is hidden.
        /// </summary>
        private void UpdateStartSelectedProject( ProjectStartType startType, UpdateUICommandEventArgs updateArgs )
        {
            EnvDTE.Project project = m_package.GetSelectedProject(true);

            updateArgs.Handled = true;
            if( initialized )
            {
                bool isProfessional = ProfilerSettings.Edition >= ProfilerEdition.Professional;
                if( startType == ProjectStartType.Debug && !isProfessional )
                {
                    updateArgs.CommandUpdater.Visible = false;
                    return;
                }
            }

            if( project == null || m_package.IsBuilding )
            {
                updateArgs.CommandUpdater.Visible = (project != null);
                return;
            }

            updateArgs.CommandUpdater.Enabled = true;
        }

        /// <summary>
        /// Visibility depends only on the edition. The command is never enabled when there is no
        /// project, a build is running, no profiler project is active or its type is None.
        /// VsProject and VsSolution defer to UpdateStartProject with a Normal start, which may also
        /// hide it, and every other type enables it.
        /// </summary>
        private void CanStartProfilerProject(EnvDTE.Project project, UpdateUICommandEventArgs updateArgs)
        {
            updateArgs.Handled = true;
            updateArgs.CommandUpdater.Visible = ProfilerSettings.Edition >= ProfilerEdition.Professional;
            if (project == null || m_package.IsBuilding)
                return;

            if (this.ActiveProject == null)
                return;
            switch (this.ActiveProject.StartInfo.ProfilingType)
            {
                case ProfilingType.None:
                    return;
                case ProfilingType.VsProject:
                    {
                        UpdateStartProject(project, ProjectStartType.Normal, updateArgs);
                        break;
                    }
                case ProfilingType.VsSolution:
                    {
                        UpdateStartProject(project, ProjectStartType.Normal, updateArgs);
                    }
                    break;
                default:
                    updateArgs.CommandUpdater.Enabled = true;
                    break;
            }
        }

        internal void NotifyApplicationEnded()
        {
            ApplicationEnded();
        }

        public override event EventHandler CurrentViewChanged;

        /// <summary>
        /// Process starting goes through a factory built on the package's solution build manager.
        /// </summary>
        protected override IProcessStarterFactory CreateProcessStarterFactory()
        {
            return new VsProcessStarterFactory(this.Package.SolutionBuilderManager);
        }
        /// <summary>
        /// Dialogs are shown through the package with the default view locator, so message boxes
        /// from DialogService belong to the Visual Studio shell.
        /// </summary>
        public override IDialogService CreateDialogService()
        {
            return new VsDialogService(m_package, GaltaVan.Services.ViewLocator.Default);
        }

        internal static VsProfilerApplication Instance { get { return s_instance; } }

        internal MemProfilerVsPackage Package { get { return m_package; } }

        /// <summary>
        /// Supplies the view-model type that the ViewModel property below casts to.
        /// </summary>
        protected override ProfilerApplicationViewModel CreateViewModel()
        {
            return VsProfilerApplicationViewModel.Create();
        }

        /// <summary>
        /// The cast relies on the base view model being the instance that CreateViewModel returned;
        /// any other type would throw InvalidCastException.
        /// </summary>
        internal VsProfilerApplicationViewModel ViewModel
        {
            get
            {
                return (VsProfilerApplicationViewModel)base.ViewModel;
            }
        }


        /// <summary>
        /// Does nothing here: views are created as editor documents by CreateView instead of a
        /// separate main window.
        /// </summary>
        public override void StartProfilerUI()
        {
        }


        /// <summary>
        /// A Visual Studio solution or project target can start only while no build runs and the
        /// package reports startup projects. Every other profiling type is judged by the base
        /// class.
        /// </summary>
        public override bool CanStartProfiling(IProfilerMainPresenter presenter, ProfilingType profilingType)
        {
            if (profilingType == ProfilingType.VsSolution || profilingType == ProfilingType.VsProject)
            {
                return !m_package.IsBuilding && this.m_package.GetStartupProjects() != null;
            }
            else
                return base.CanStartProfiling(presenter, profilingType);
        }

        /// <summary>
        /// Needs a Visual Studio major version of 11 or higher in addition to whatever the base
        /// class requires.
        /// </summary>
        public override bool CanProfileWinStore
        {
            get { return Package.DevEnvVersion.Major >= 11 && base.CanProfileWinStore; }
        }

        public override bool CanCreateView { get { return true; } }

        public override bool CanShowSource { get { return true; } }

        public override bool IsVisualStudio { get {return true;} }

        /// <summary>
        /// Only rooted paths to existing files are opened; relative or missing paths are ignored
        /// silently. The file is opened through DTE ItemOperations, an edit point is moved to
        /// column 1 of the line and scrolled to the centre, and the selection is then moved to that
        /// line without extending it. Any exception is logged; a fatal one is first passed to
        /// ExceptionManager.UnexpectedException.
        /// </summary>
        public override void ShowSource(string documentName, int sourceLine)
        {
            try
            {
                if (Path.IsPathRooted(documentName) && File.Exists( documentName ))
                {
                    DTE dte = m_package.DTE;
                    if (dte != null)
                    {
                        EnvDTE.Window window = dte.ItemOperations.OpenFile(documentName, null);
                        if (window != null)
                        {
                            TextSelection sel = window.Selection as TextSelection;
                            if (sel != null)
                            {
                                EditPoint point = sel.Parent.CreateEditPoint(null);
                                if( point != null )
                                {
                                    point.MoveToLineAndOffset(sourceLine, 1);
                                    point.TryToShow(vsPaneShowHow.vsPaneShowCentered, null);
                                    sel.GotoLine( sourceLine, 
                                        false);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    ExceptionManager.UnexpectedException(ex);

                dbgLogger.Error("Failed to show source", ex);
            }
        }
        
        /// <summary>
        /// There is no single primary window in Visual Studio, so this is always null.
        /// </summary>
        public override IProfilerMainPresenter PrimaryView
        {
            get{return null;}
        }

        public override bool IsConsole { get { return false; } }

        /// <summary>
        /// The getter returns the tracked view. The setter looks for the document whose active
        /// window holds an EditorPane2 showing the given presenter and activates the first match.
        /// It does not assign m_currentView itself, and errors are logged and swallowed.
        /// </summary>
        public override IProfilerMainPresenter CurrentView
        {
            get
            {
                return m_currentView;
            }

            set
            {
                try
                {
                    var docs = m_package.DTE.Documents;
                    if (null != docs)
                    {
                        int docCount = docs.Count;
                        // DTE collections are 1-based, so the index runs from 1 to Count
                        // inclusive.
                        for (int i = 1; i <= docCount; ++i)
                        {
                            Document doc = docs.Item(i);

                            if (null != doc.ActiveWindow && doc.ActiveWindow.Object is EditorPane2
                                && ((EditorPane2)doc.ActiveWindow.Object).MainPresenter == value)
                            {
                                // The wait cursor is set only when a matching document is found,
                                // just before it is activated; the loop then stops.
                                this.SetWaitCursor();

                                doc.Activate();
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    dbgLogger.Error("Failed to set current view.", ex);
                }
            }
        }

        /// <summary>
        /// Does nothing when the view is already current. Otherwise the old document model is
        /// marked inactive, and the new view's model is published as the view model's
        /// ActiveDocument. That model is null when the view or its model is null. The model is then
        /// marked active and CurrentViewChanged is raised, so passing null clears the current view
        /// and still notifies listeners.
        /// </summary>
        internal void AssignCurrentView( ProfilerMainPresenter view )
        {
            if( view != m_currentView )
            {
                if (m_currentView != null && m_currentView.DocumentModel != null)
                    m_currentView.DocumentModel.Active = false;

                m_currentView = view;

                var documentModel = m_currentView != null ? m_currentView.DocumentModel : null;
                ViewModel.ActiveDocument = documentModel;

                if (documentModel != null)
                    m_currentView.DocumentModel.Active = true;

                if (CurrentViewChanged != null)
                    CurrentViewChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Only the view currently tracked is cleared; closing any other view leaves the current
        /// view untouched.
        /// </summary>
        internal void ViewClosed(ProfilerMainPresenter view)
        {
            if (view == m_currentView)
                AssignCurrentView(null);
        }

        /// <summary>
        /// Picks a presenter in priority order: the suggested one, then the current view, then the
        /// presenter profiling the debugged process when the debugger is stopped at a break. A
        /// suggested presenter that is not a ProfilerMainPresenter yields null and does not fall
        /// back to the later choices.
        /// </summary>
        protected override ProfilerMainPresenter FindActivePresenter(IProfilerMainPresenter suggestedPresenter)
        {
            if (suggestedPresenter != null)
            {
                return suggestedPresenter as ProfilerMainPresenter;
            }
            else if (m_currentView != null)
                return m_currentView;
            else if (m_package.IsStoppedAtDbgBreak)
            {
                int procId = m_package.GetCurrentDbgProcessId();

                return FindPresenterForProcess(procId);
            }

            return null;
        }


        /// <summary>
        /// Finds the presenter of a running session that profiles the process with the specified id.
        /// </summary>
        /// <param name="procId"></param>
        public ProfilerMainPresenter FindPresenterForProcess(int procId)
        {
            // Only ActiveSessions in the Running state are searched. The first presenter with a
            // profiled process whose ProcessInfo id equals procId wins, and processes without a
            // ProcessInfo are skipped.
            var presenters = this.GetAllPresenters();

            foreach (var presenter in presenters)
            {
                ActiveSession activeSession = presenter.Session as ActiveSession;
                if (activeSession != null && activeSession.State == ActiveSessionState.Running)
                {
                    
                    foreach ( var process in activeSession.GetProfiledProcesses() )
                    {
                        ProcessInfo procInfo = activeSession.GetProcessInfo(process.Id); 
                        if ( procInfo != null && procInfo.Id == procId )
                            return presenter;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Visual Studio solution and project targets are routed to the build path and must come
        /// alone; any info that follows such an entry throws InvalidOperationException. For
        /// example, [VsProject, Managed] throws. When a Visual Studio type is found,
        /// BeginProfileProject returns before the build finishes, so the returned task completes
        /// before the session starts. All other targets use the base implementation.
        /// </summary>
        public override async Task StartProfilerAsync(IProfilerMainPresenter presenter, 
            IEnumerable<ProfileProcessStartInfo> processStartInfos, RemoteAgentConnectionInfo agentConnectionInfo, 
            RemoteProfilingCredentials credentials, SessionStartSettings startInfo )
        {
            ProfilingType? vsProfilingType = null;
            foreach (var info in processStartInfos)
            {
                if (vsProfilingType.HasValue)
                    throw new InvalidOperationException("Can only specify a single process when profiling Visual Studio target.");

                if (info.ProfilingType == ProfilingType.VsSolution || info.ProfilingType == ProfilingType.VsProject)
                    vsProfilingType = info.ProfilingType;
            }

            if (vsProfilingType.HasValue)
            {
                BeginProfileProject(presenter, vsProfilingType.Value, startInfo, ProjectStartType.Normal);
            }
            else
            {
                await base.StartProfilerAsync(presenter, processStartInfos, agentConnectionInfo,
                    credentials, startInfo);
            }
        }

        /// <summary>
        /// Each view is a new EditorPane2 registered as an external document under a fresh GUID
        /// file name with the ".prfsession" extension and RDT_DontSaveAs, so views never collide in
        /// the running document table. The pane is also set as the frame's view helper and the
        /// frame is shown with or without activation. The returned presenter is the pane's
        /// MainPresenter.
        /// </summary>
        internal IProfilerMainPresenter CreateView(bool activate)
        {
            using ( Logger.LogScope(dbgLogger, "CreateView") )
            {
                SetWaitCursor();

                IVsExternalFilesManager2 extFilesManager = (IVsExternalFilesManager2)m_package.GetService(typeof(SVsExternalFilesManager));

                EditorPane2 pane = new EditorPane2( this, false);
                // Each GetIUnknownForObject call adds a COM reference to the pane; both are
                // released once AddDocument has taken its own references.
                IntPtr pData = Marshal.GetIUnknownForObject(pane);

                IntPtr pUnk = Marshal.GetIUnknownForObject(pane);

                IVsWindowFrame frame;
                // An empty logical view GUID asks for the primary view of the document.
                Guid logicalView = Guid.Empty;

                Guid openDocGuid = GuidList.guidEditor;
                int hr;
					
                extFilesManager.AddDocument((uint)_VSRDTFLAGS.RDT_DontSaveAs,
                    Guid.NewGuid().ToString() + ".prfsession",
                    pData,
                    pUnk,
                    ref logicalView, null, ref openDocGuid, "Profiler Session", "", out hr, out frame);

                Marshal.Release(pUnk);
                Marshal.Release(pData);

                // The pane, wrapped as IUnknown, is set as the frame's view helper.
                if( pane != null )
                    frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, new System.Runtime.InteropServices.UnknownWrapper(pane));

                // InitTestSession passes false here, so the hidden test-session document opens
                // without taking focus.
                if (activate)
                    frame.Show();
                else
                    frame.ShowNoActivate();

                return pane.MainPresenter;
                
            }
        }

        /// <summary>
        /// The shell service is looked up on each call; when it is unavailable no cursor change
        /// happens.
        /// </summary>
        internal void SetWaitCursor()
        {
            IVsUIShell uiShell = (IVsUIShell)m_package.GetService(typeof(SVsUIShell));
            
            if( uiShell != null )
                uiShell.SetWaitCursor();
        }

        /// <summary>
        /// Views requested through the base interface are always activated.
        /// </summary>
        public override IProfilerMainPresenter CreateView()
        {
            return CreateView(true);
        }

        /// <summary>
        /// Refreshes the shell's command state and then the profiler's own command bindings. The
        /// result of FindActivePresenter is not used.
        /// </summary>
        public override void UpdateUI()
        {
            // Passing 0 asks the shell for a deferred rather than immediate refresh of command
            // states; the profiler's own command manager is updated right after.
            IVsUIShell uiShell = (IVsUIShell)m_package.GetService(typeof(SVsUIShell));

            if (uiShell != null)
                uiShell.UpdateCommandUI(0);

            UICommandManager.UpdateCommands();

            FindActivePresenter(null);
        }

        /// <summary>
        /// Finds or creates instance 0 of the projects tool window and shows its frame. Non-fatal
        /// failures are logged and fatal ones rethrown. The UI refresh at the end runs whether or
        /// not the window could be shown.
        /// </summary>
        public override void ShowProjectsWindow()
        {
            try
            {
                ProjectsToolWindow prjWin = m_package.FindToolWindow(typeof(ProjectsToolWindow), 0, true) as ProjectsToolWindow;

                if (prjWin != null)
                {
                    IVsWindowFrame frame = prjWin.Frame as IVsWindowFrame;
                    if (null != frame)
                        frame.Show();
                }
            }
            catch (Exception ex)
            {
                dbgLogger.Error("Failed to show projects window", ex);
                if (ExceptionManager.IsFatalException(ex))
                    throw;
            }

            UpdateUI();
        }

        /// <summary>
        /// Uses the shell's folder browse dialog, owned by the shell's dialog window. The struct
        /// size is taken from Marshal.SizeOf, and the dialog writes into a CoTaskMem buffer of
        /// MAX_PATH characters. That buffer is freed in finally even after a successful read.
        /// Cancel, a failed call or a missing IVsUIShell2 all return "", so callers cannot tell
        /// them apart.
        /// </summary>
        public override string BrowseFolder(string initialFolder)
        {
            IVsUIShell uiShell = m_package.GetService(typeof(SVsUIShell)) as IVsUIShell;

            if( null != uiShell )
            {
                IVsUIShell2 shell2 = uiShell as IVsUIShell2;
                if( null != shell2 )
                {
                    VSBROWSEINFOW[] browseInfo = new VSBROWSEINFOW[1];
                    browseInfo[0] = new VSBROWSEINFOW();
                    uiShell.GetDialogOwnerHwnd(out browseInfo[0].hwndOwner);
                    browseInfo[0].lStructSize = (uint)Marshal.SizeOf(browseInfo[0]);
                    browseInfo[0].nMaxDirName = (uint)MAX_PATH;
                    browseInfo[0].pwzInitialDir = initialFolder ?? "";
                    // The dialog writes the chosen folder into this buffer of nMaxDirName characters.
                    browseInfo[0].pwzDirName = Marshal.AllocCoTaskMem(MAX_PATH * sizeof(char));
                    try
                    {
                        if( VSConstants.S_OK == shell2.GetDirectoryViaBrowseDlgEx(browseInfo, null, "Open", null, null) 
                            && browseInfo[0].pwzDirName != IntPtr.Zero )
                        {
                            return Marshal.PtrToStringUni(browseInfo[0].pwzDirName);
                        }
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(browseInfo[0].pwzDirName);
                    }
                }
            }
            return "";
        }


        /// <summary>
        /// Dialogs and message boxes go straight to WinForms with the owner passed in.
        /// </summary>
        public override System.Windows.Forms.DialogResult ShowDialog(System.Windows.Forms.IWin32Window topLevelWindow, System.Windows.Forms.Form form)
        {
            return form.ShowDialog(topLevelWindow);
        }


        public override System.Windows.Forms.DialogResult ShowMessageBox(System.Windows.Forms.IWin32Window topLevelWindow,
            string text, string caption, System.Windows.Forms.MessageBoxButtons buttons,
            System.Windows.Forms.MessageBoxIcon icon)
        {
            return System.Windows.Forms.MessageBox.Show(topLevelWindow, text, caption, buttons, icon);
        }

        /// <summary>
        /// The base layout is reset first, then each open document whose active window holds an
        /// EditorPane2 resets its own layout. An exception is logged and stops the loop at that
        /// document.
        /// </summary>
        public override void ResetLayout()
        {
            base.ResetLayout();

            try
            {
                var docs = m_package.DTE.Documents;
                if( null != docs )
                {
                    int docCount = docs.Count;
                    for( int i = 1; i <= docCount; ++i )
                    {
                        Document item = m_package.DTE.Documents.Item(i);
                        if (null != item.ActiveWindow && item.ActiveWindow.Object is EditorPane2)
                        {
                            (item.ActiveWindow.Object as EditorPane2).ResetLayout();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                dbgLogger.Error("Failed to reset layout.", ex);
            }
        }

        protected override void OnProjectLoaded(ProfilerProjectEventArgs e)
        {
            base.OnProjectLoaded(e);
        }

        protected override void OnProjectUnloaded(ProfilerProjectEventArgs e)
        {
            base.OnProjectUnloaded(e);
        }

        /// <summary>
        /// A VsProject profiler project is started through the build path with the package's
        /// startup projects and profilingSolution true. Its symbol setting decides LoadSymbols, and
        /// no view is passed, so FinishProfileProject creates a new one. Every other profiling
        /// type, or a null project, goes to the base implementation.
        /// </summary>
        public override void LaunchFromProject(ProfilerProject project, IProfilerMainPresenter view)
        {
            if( project != null && project.StartInfo.ProfilingType == ProfilingType.VsProject)
            {
                BeginProfileProjects(m_package.GetStartupProjects(), true, null, 
                    new SessionStartSettings(){Project = project, LoadSymbols = project.Settings.LoadSymbols != SymbolLoad.Disable }, ProjectStartType.Normal);
            }
            else
            {
                base.LaunchFromProject(project, view);
            }
        }

        internal void ProjectAssignedToWrapper(ProjectWrapper wrapper)
        {
        }

        /// <summary>
        /// A new provider is created on every access; it holds only a reference to this
        /// application.
        /// </summary>
        public override IHelpProvider HelpProvider
        {
            get { return new HelpProviderImpl(this); }
        }

        /// <summary>
        /// Completes with false when there is no active presenter, when its primary session is not
        /// a running ActiveSession, or while its comparison is being modified. When the debugger
        /// has halted one of the session's processes, a Full request is downgraded to FullNoGC and
        /// collected with Synchronous task behaviour. Otherwise the base implementation runs with
        /// the resolved presenter.
        /// </summary>
        public override Task CollectSnapshotAsync(IProfilerMainPresenter presenter, string name,
            ICollection<ProfiledProcess> snapshotProcesses, SnapshotCollection snapshotCollection)
        {
            ProfilerMainPresenter activePresenter = FindActivePresenter(presenter);
            if (activePresenter == null)
                return Task.FromResult(false);

            ActiveSession activeSession = activePresenter.Comparison.PrimarySession as ActiveSession;
            if (activeSession == null || activeSession.State != ActiveSessionState.Running || activeSession.Comparison.IsModifying)
                return Task.FromResult(false);

            if (IsStoppedAtDbgBreak(activeSession))
            {
                if (snapshotCollection == SnapshotCollection.Full)
                    snapshotCollection = SnapshotCollection.FullNoGC;

                return CollectSnapshotImplAsync(activePresenter, name, snapshotProcesses, snapshotCollection, ProfilerTaskBehaviour.Synchronous);
            }

            return base.CollectSnapshotAsync(activePresenter, name, snapshotProcesses, snapshotCollection);
        }

        /// <summary>
        /// Returns true only when the package is at a debugger break and at least one profiled
        /// process has a ProcessInfo whose id the package is debugging. For example, processes 10
        /// and 20 with the debugger on 20 give true. A break in an unrelated process gives false.
        /// </summary>
        private bool IsStoppedAtDbgBreak(ActiveSession session)
        {
            bool isStopped = false;
            if (m_package.IsStoppedAtDbgBreak)
            {
                foreach (var process in session.GetProfiledProcesses())
                {
                    ProcessInfo procInfo = session.GetProcessInfo(process.Id);
                    if (procInfo != null && m_package.IsDebuggingProcess(procInfo.Id))
                    {
                        isStopped = true;
                        break;
                    }
                }
            }
            return isStopped;
        }

        /// <summary>
        /// Applies the same presenter and session checks as CollectSnapshotAsync and silently
        /// returns when they fail; while the debugger has halted a profiled process, the peak
        /// snapshot is collected synchronously instead of through the base path.
        /// </summary>
        public override void CollectPeakSnapshot(IProfilerMainPresenter presenter)
        {
            ProfilerMainPresenter activePresenter = FindActivePresenter(presenter);
            if (activePresenter == null)
                return;

            ActiveSession activeSession = activePresenter.Comparison.PrimarySession as ActiveSession;
            if (activeSession == null || activeSession.State != ActiveSessionState.Running || activeSession.Comparison.IsModifying)
                return;

            if (IsStoppedAtDbgBreak(activeSession))
            {
                CollectPeakSnapshotImpl(activePresenter, ProfilerTaskBehaviour.Synchronous);
                return;
            }

            base.CollectPeakSnapshot(activePresenter);
        }

        /// <summary>
        /// Async void, so the catch hands every exception to ExceptionManager.UnexpectedException;
        /// nothing propagates to the caller. A ProfilerException while reading one project is shown
        /// and that project is skipped. An Azure emulator project is refused for Debug starts. The
        /// survivors are built, and only a successful build, or the user's consent after a failed
        /// build start, reaches FinishProfileProject.
        /// </summary>
        internal async void BeginProfileProjects(EnvDTE.Project[] projects, bool profilingSolution,
            IProfilerMainPresenter presenter, SessionStartSettings startSettings, ProjectStartType startType)
        {
            try
            {
                if (projects != null)
                {
                    MemProfilerVsPackage package = this.Package;
                    List<Tuple<Project, ProfileProcessStartInfo>> lstStartInfos = new List<Tuple<Project, ProfileProcessStartInfo>>();

                    foreach (Project oneProject in projects)
                    {
                        ProjectItem projectItem = null;
                        // The selected item is used only when exactly one project is started and
                        // exactly one item is selected; it lets a CurrentPage web start action
                        // request that page. DTE collections are 1-based.
                        if (package.DTE.SelectedItems.Count == 1 && projects.Length == 1)
                            projectItem = package.DTE.SelectedItems.Item(1).ProjectItem;

                        ProfileProcessStartInfo startInfo = null;
                        try
                        {
                            startInfo = ExtractProcessStartInfo(oneProject, projectItem);
                        }
                        catch (ProfilerException ex)
                        {
                            ShowMessageBox(
                                this.TopLevelWindow,
                                ex.Message,
                                ".NET Memory Profiler",
                                System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Exclamation);
                        }
                        if (startInfo != null && startInfo.ProfilingType != ProfilingType.None)
                        {
                            if (startInfo.ProfilingType == ProfilingType.AzureComputeEmulator
                                && startType == ProjectStartType.Debug)
                            {
                                DialogService.ShowMessage("Debug profiling is not supported for Azure compute emulator projects.", ".NET Memory Profiler", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {
                                lstStartInfos.Add(Tuple.Create(oneProject, startInfo));
                            }
                        }
                    }

                    if (lstStartInfos.Count > 0)
                    {
                        // Below Enterprise, several startup projects only raise a warning; all
                        // collected start infos are still passed on.
                        if (ProfilerSettings.Edition != ProfilerEdition.Enterprise
                            && lstStartInfos.Count > 1)
                        {
                            ShowMessageBox("The solution contains more than one startup project. Only the first started process will be profiled. To profile multiple processes in the same session, you need to use the Enterprise edition of .NET Memory Profiler.",
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                        }

                        BuildProjectResult buildRes = BuildProjectResult.Success;
                        bool buildSucceeded = false;
                        // Passed to the build calls; it is true when any start info needs a
                        // deploy, which NeedDeploy reports only for store apps.
                        bool debugBuild = lstStartInfos.Any(t => NeedDeploy(t.Item2));

                        if (profilingSolution)
                        {
                            buildRes = await package.BuildSolutionAsync(debugBuild);
                        }
                        else
                        {
                            // Projects are built one after another, and the first result other
                            // than Success stops the loop and decides the outcome.
                            foreach (var item in lstStartInfos)
                            {
                                buildRes = await package.BuildProjectAsync(item.Item1, debugBuild);
                                if (buildRes != BuildProjectResult.Success)
                                    break;
                            }
                        }

                        switch (buildRes)
                        {
                            case BuildProjectResult.Success:
                                buildSucceeded = true;
                                break;
                            case BuildProjectResult.InitializeFailed:
                                // When the build could not even be started, the user chooses; Yes
                                // continues with whatever output already exists.
                                System.Windows.Forms.DialogResult answer = ShowMessageBox(
                                    this.TopLevelWindow,
                                    "Failed to initiate project build, possibly due to a conflict with another " +
                                    "Visual Studio package. Do you want to start profiling without building " +
                                    "the project?",
                                    ".NET Memory Profiler",
                                    System.Windows.Forms.MessageBoxButtons.YesNo,
                                    System.Windows.Forms.MessageBoxIcon.Exclamation);
                                buildSucceeded = answer == System.Windows.Forms.DialogResult.Yes;
                                break;
                            case BuildProjectResult.Fail:
                            default:
                                ShowMessageBox(
                                    this.TopLevelWindow,
                                    "Failed to build, cannot start profiling.",
                                    ".NET Memory Profiler",
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Exclamation);
                                buildSucceeded = false;
                                break;
                        }

                        if (buildSucceeded)
                        {
                            FinishProfileProject(lstStartInfos.Select(t => t.Item2).ToArray(), startSettings, presenter, startType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.UnexpectedException(ex);
            }
        }

        /// <summary>
        /// Builds the whole solution and then handles the result as BeginProfileProjects does:
        /// success continues, a failed start asks the user, and any other result shows an error and
        /// stops. It has no catch of its own, and the start infos are used unchanged.
        /// </summary>
        private async void BeginProfileSolution(ProfileProcessStartInfo[] processStartInfos, IProfilerMainPresenter presenter,
            SessionStartSettings startSettings, ProjectStartType startType)
        {
            BuildProjectResult buildRes = await m_package.BuildSolutionAsync(false);
            bool buildSucceeded;
            switch (buildRes)
            {
                case BuildProjectResult.Success:
                    buildSucceeded = true;
                    break;
                case BuildProjectResult.InitializeFailed:
                    System.Windows.Forms.DialogResult answer = ShowMessageBox(
                        this.TopLevelWindow,
                        "Failed to initiate solution build, possibly due to a conflict with another " +
                        "Visual Studio package. Do you want to start profiling without building the solution?",
                        ".NET Memory Profiler",
                        System.Windows.Forms.MessageBoxButtons.YesNo,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);
                    buildSucceeded = answer == System.Windows.Forms.DialogResult.Yes;
                    break;
                case BuildProjectResult.Fail:
                default:
                    ShowMessageBox(
                        this.TopLevelWindow,
                        "Failed to build, cannot start profiling.",
                        ".NET Memory Profiler",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);
                    buildSucceeded = false;
                    break;
            }

            if (buildSucceeded)
            {
                FinishProfileProject(processStartInfos, startSettings, presenter, startType);
            }
        }

        /// <summary>
        /// Only store-app targets need a deploy; a null info does not.
        /// </summary>
        private bool NeedDeploy(ProfileProcessStartInfo processStartInfo)
        {
            return processStartInfo != null && processStartInfo.ProfilingType == ProfilingType.WinStoreApp;
        }

        /// <summary>
        /// Both Visual Studio target types take the same path: the package's startup projects,
        /// profiled as a solution. Any other type throws InvalidOperationException. The call
        /// returns as soon as the async build path starts.
        /// </summary>
        internal void BeginProfileProject(IProfilerMainPresenter presenter,
            ProfilingType profilingType, SessionStartSettings startInfo, ProjectStartType startType)
        {
            if( profilingType == ProfilingType.VsProject )
            {
                BeginProfileProjects(m_package.GetStartupProjects(), true, presenter, startInfo, startType);
            }
            else if (profilingType == ProfilingType.VsSolution)
            {
                BeginProfileProjects(m_package.GetStartupProjects(), true, presenter, startInfo, startType);
            }
            else
            {
                throw new InvalidOperationException("Cannot only use BeginProfileProject for solution targets");
            }
        }

        private bool FinishProfileProject(ProfileProcessStartInfo processStartInfo, 
            SessionStartSettings startSettings, IProfilerMainPresenter presenter, ProjectStartType startType)
        {
            return FinishProfileProject(new ProfileProcessStartInfo[] { processStartInfo }, startSettings, presenter, startType);
        }

        /// <summary>
        /// Each start info is passed through UpdateStartInfo, and results that are null or of type
        /// None are dropped. A ProfilerException aborts the whole start after showing its message,
        /// even when other infos were already prepared. Debug starts attach a DbgProcessStarter to
        /// the settings, creating them when none were given, so a caller's settings object is
        /// modified. The profiler start is fire-and-forget, so true means a start was requested.
        /// </summary>
        private bool FinishProfileProject(ProfileProcessStartInfo[] processStartInfos, 
            SessionStartSettings startSettings, IProfilerMainPresenter presenter, ProjectStartType startType)
        {
            using (Logger.LogScope(dbgLogger, "FinishProfileProject"))
            {
                List<ProfileProcessStartInfo> preparedStartInfo = new List<ProfileProcessStartInfo>();
                foreach (var processStartInfo in processStartInfos)
                {
                    try
                    {
                        var updatedStartInfo = UpdateStartInfo(processStartInfo);
                        if (updatedStartInfo != null && updatedStartInfo.ProfilingType != ProfilingType.None)
                            preparedStartInfo.Add(updatedStartInfo);
                    }
                    catch (ProfilerException ex)
                    {
                        ShowMessageBox(
                            this.TopLevelWindow,
                            ex.Message,
                            ".NET Memory Profiler",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Exclamation);
                        return false;
                    }
                }

                if (preparedStartInfo.Count > 0)
                {
                    // With no presenter passed in, a new activated view is created to host the
                    // session.
                    if (presenter == null)
                        presenter = this.CreateView();

                    if (startType == ProjectStartType.Debug)
                    {
                        if (startSettings == null)
                            startSettings = new SessionStartSettings() { LoadSymbols = DefaultSettings.LoadSymbols != SymbolLoad.Disable };
                        startSettings.ProcessStarter = new DbgProcessStarter(this, presenter.Comparison.EventInvoker);
                    }

                    this.StartProfilerAsync(presenter, preparedStartInfo, null, null, startSettings).Forget();
                    return true;
                }
                else
                {
                    // Could not start any process, so doesn't really matter if we return true or false.
                    return false;
                }
            }
        }

        // Extracts start information from project.
        private ProfileProcessStartInfo ExtractProcessStartInfo(Project project, ProjectItem projItem)
        {
            // Web sites (those with a WebSiteType property) and web applications go to
            // ExtractWebProject2StartInfo. All other projects are tested in order for Silverlight,
            // F#, store app and Azure, and the first match wins. Anything else uses the standard
            // project path through the build properties. The result is null when those properties
            // are missing.
            MemProfilerVsPackage package = m_package;

            EnvDTE.Properties props = project.Properties;
            object oWebType = null;
            if (props != null)
            {
                oWebType = GetPropertyValue(props, "WebSiteType");
            }

            bool isWebApp = IsWebApplication(project);

            if (oWebType == null && !isWebApp)
            {
                if (IsSilverlightApplication(project))
                {
                    return ExtractSilverlightStartInfo(project);
                }
                else if (IsFSharpApplication(project))
                {
                    return ExtractFSharpStartInfo(project);
                }
                else if (IsWinStoreApplication(project))
                {
                    return ExtractWinStoreStartInfo(project, true);
                }
                else if (IsAzureProject(project))
                {
                    return ExtractAzureProjectStartInfo(project);
                }
                else
                {
                    EnvDTE.Properties buildProps = package.GetProjectBuildProperties(project, false);
                    if (buildProps != null)
                        return ExtractStdProjectStartInfo(project, buildProps);
                }
            }
            else
            {
                return ExtractWebProject2StartInfo(project, projItem);
            }

            return null;
        }

        /// <summary>
        /// A store-app info that only names a folder is looked up again from ProgramPath. This
        /// happens in FinishProfileProject, after the build. A found app replaces the info, and a
        /// missing one throws ProfilerException. Every other info is returned as is.
        /// </summary>
        private ProfileProcessStartInfo UpdateStartInfo(ProfileProcessStartInfo startInfo)
        {
            if (startInfo != null && startInfo.ProfilingType == ProfilingType.WinStoreApp && startInfo.WinStoreApp == null)
            {
                var app = WinStoreHelper.GetAppFromFolder(startInfo.ProgramPath);
                if (app != null)
                    return new ProfileProcessStartInfo(app);
                else
                    throw new ProfilerException(string.Format(ProfilerCultureInfo.CurrentCulture, 
                        "Failed to launch Windows Store application from folder '{0}'", startInfo.ProgramPath));
            }
            return startInfo;
        }

        /// <summary>
        /// Chooses the start info from StartAction and ProjectType. A Project action with a local
        /// or web project type, a Program action and a URL action each have an extractor. Every
        /// other case falls through to the debuggable project configuration, as do a missing or
        /// non-int StartAction and a Project action with any other type. buildProps is an object
        /// because F# passes a reflected configuration object.
        /// </summary>
        private ProfileProcessStartInfo ExtractStdProjectStartInfo(Project project, object buildProps)
        {
            VsStartAction startAction = VsStartAction.None;
            VsProjectType projType = VsProjectType.Local;
            bool hostInBrowser = false;

            object o = GetPropertyValue(buildProps, "StartAction");
            if (o is int)
                startAction = (VsStartAction)(int)o;

            o = GetPropertyValue(project.Properties, "ProjectType");
            if (o is int)
                projType = (VsProjectType)(int)o;

            switch (startAction)
            {
                case VsStartAction.Project:
                    if (projType == VsProjectType.Local)
                    {
                        return ExtractLocalProjectStartInfo(project, buildProps);
                    }
                    else if (projType == VsProjectType.Web)
                    {
                        return ExtractWebProjectStartInfo(project, buildProps);
                    }
                    break;
                case VsStartAction.Program:
                    return ExtractProgramStartInfo(project, buildProps);
                case VsStartAction.URL:
                    o = GetPropertyValue(project.Properties, "WPFProjectExtender.HostInBrowser");

                    if (o != null)
                    {
                        try
                        {
                            // Convert.ChangeType also accepts values such as the string "True"; a
                            // conversion failure is logged and leaves hostInBrowser false, so the
                            // URL extractor is used.
                            hostInBrowser = (bool)Convert.ChangeType(o, typeof(bool));
                        }
                        catch (Exception ex)
                        {
                            if (ExceptionManager.IsFatalException(ex))
                                throw;

                            dbgLogger.Error("Failed to retrieve hostInBrowser: " + o.ToString());
                        }
                    }

                    if (hostInBrowser)
                    {
                        return ExtractBrowserAppStartInfo(project, buildProps);
                    }
                    else
                    {
                        return ExtractUrlStartInfo(project, buildProps);
                    }
            }

            // Check F5 stuff
            IVsProject vsProj = Package.GetVsProject(project);
            // A project that does not expose IVsHierarchy cannot reach the debugger path and
            // yields null.
            IVsHierarchy vsHier = vsProj as IVsHierarchy;
            if (vsHier != null)
            {
                IVsDebugger4 debugger4 = Package.GetService(typeof(SVsShellDebugger)) as IVsDebugger4;
                if (debugger4 != null)
                {
                    IVsProjectCfg2 projCfg2 = m_package.GetProjectConfiguration(vsProj) as IVsProjectCfg2;
                    if (projCfg2 != null)
                    {
                        IntPtr punkDbgProjCfg = IntPtr.Zero;
                        IntPtr punkQueryDbgProjCfg2 = IntPtr.Zero;
                        Guid iid = typeof(IVsDebuggableProjectCfg).GUID;
                        // get_CfgType returns a raw COM pointer with a reference owned by this
                        // method; the finally below releases it.
                        if (ErrorHandler.Succeeded(projCfg2.get_CfgType(ref iid, out punkDbgProjCfg)))
                        {
                            try
                            {
                                IVsDebuggableProjectCfg debugProjCfg = Marshal.GetObjectForIUnknown(punkDbgProjCfg) as IVsDebuggableProjectCfg;

                                // The query interface is first taken from the debuggable
                                // configuration by cast and otherwise requested separately. It may
                                // stay null and is then passed on as null.
                                IVsQueryDebuggableProjectCfg2 debugProjCfg2 = debugProjCfg as IVsQueryDebuggableProjectCfg2;
                                if (debugProjCfg2 == null)
                                {
                                    iid = typeof(IVsQueryDebuggableProjectCfg2).GUID;
                                    if (ErrorHandler.Succeeded(projCfg2.get_CfgType(ref iid, out punkQueryDbgProjCfg2)))
                                    {
                                        debugProjCfg2 = Marshal.GetObjectForIUnknown(punkQueryDbgProjCfg2) as IVsQueryDebuggableProjectCfg2;
                                    }
                                }

                                if (debugProjCfg != null)
                                {
                                    // The helper is created by type name from the version service
                                    // provider; without it the project is treated as not .NET
                                    // Core. The capability expression matches a project that has
                                    // either capability.
                                    IVsProjectHelper projHelper = Package.VsVersionServiceProvider.CreateService<IVsProjectHelper>("GaltaVan.Profiler.VsIntegration.VsProjectHelper");
                                    bool isDotNetCore = projHelper != null ? projHelper.IsCapabilityMatch(vsHier, "DotNetCore | DotNetCoreWeb") : false;

                                    ProfileProcessStartInfo startInfo =
                                        new VsProjectProfileProcessStartInfo(debugger4, vsProj, debugProjCfg, debugProjCfg2,
                                            isDotNetCore)
                                        {
                                            AllowedProcesses = ProfilerSettings.Edition == ProfilerEdition.Enterprise ? AllowedProcess.AllDescendants : AllowedProcess.Self
                                        };

                                    return startInfo;
                                }
                            }
                            finally
                            {
                                // Both pointers are released on every path out of the try,
                                // including the early return of startInfo.
                                if (punkDbgProjCfg != IntPtr.Zero)
                                {
                                    Marshal.Release(punkDbgProjCfg);
                                }
                                if (punkQueryDbgProjCfg2 != IntPtr.Zero)
                                {
                                    Marshal.Release(punkQueryDbgProjCfg2);
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the non-public instance field "projectConfig" from the active configuration's
        /// automation object by reflection. That object is passed as build properties, and
        /// GetPropertyValue(object) reads its public properties. Any non-fatal failure, such as the
        /// field not being found, is logged and turned into a ProfilerException, which
        /// BeginProfileProjects shows to the user.
        /// </summary>
        private ProfileProcessStartInfo ExtractFSharpStartInfo(Project project)
        {
            Configuration config = MemProfilerVsPackage.GetActiveConfiguration(project);

            try
            {
                object configObject = config.Object;
                object projectConfig = configObject.GetType().GetField("projectConfig", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configObject);
                return ExtractStdProjectStartInfo(project, projectConfig);
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;

                dbgLogger.Warn("Failed to extract F# project start info.", ex);
                throw new ProfilerException("Failed to extract F# project start info.");
            }
        }

        /// <summary>
        /// Reads the Azure settings, where a value that is not a bool falls back to a default.
        /// UseIISExpress and UseEmulatorExpress default to true and StartDevelopmentStorage to
        /// false, and the full emulator is used exactly when the express emulator is not. A missing
        /// profile name, project name or project folder throws ProfilerException, as does a null
        /// output path; an empty output path is accepted.
        /// </summary>
        private ProfileProcessStartInfo ExtractAzureProjectStartInfo(Project project)
        {
            EnvDTE.Properties buildProps = m_package.GetProjectBuildProperties(project, false);
            EnvDTE.Properties azProps = project.Properties;

            object o = GetPropertyValue(azProps, "UseIISExpress");
            bool useIISExpress = o is bool ? (bool)o : true;

            o = GetPropertyValue(azProps, "UseEmulatorExpress");
            bool useEmulatorExpress = o is bool ? (bool)o : true;

            o = GetPropertyValue(azProps, "StartDevelopmentStorage");
            bool startStorageEmulator = o is bool ? (bool)o : false;

            // Configuration and platform come from the project's active configuration in the DTE
            // configuration manager.
            string configuration = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
            string platform = project.ConfigurationManager.ActiveConfiguration.PlatformName;

            string serviceConfiguration = GetPropertyValue(azProps, "LocalProfileName") as string;
            if (String.IsNullOrEmpty(serviceConfiguration))
                throw new ProfilerException("Failed to retrieve profile name from Azure configuration.");

            string projectFolderPath = GetPropertyValue(azProps, "FullPath") as string;
            string outputPath = GetPropertyValue(buildProps, "OutputPath") as string;

            string projectName = FindProjectSolutionName(project);
            if (String.IsNullOrEmpty(projectName))
                throw new ProfilerException("Failed to retrieve Azure project name.");

            if (String.IsNullOrEmpty(projectFolderPath))
                throw new ProfilerException("Failed to retrieve project folder from Azure configuration.");

            if (outputPath == null)
                throw new ProfilerException("Failed to retrieve project output path from Azure configuration.");

            string solutionFullName = m_package.DTE.Solution.FullName;

            return new AzureComputeEmulatorStartInfo(solutionFullName, projectFolderPath, projectName, outputPath)
                {
                    UseIisExpress = useIISExpress,
                    UseFullEmulator = !useEmulatorExpress,
                    ServiceConfiguration = serviceConfiguration,
                    Platform = platform,
                    Configuration = configuration,
                    StartStorageEmulator = startStorageEmulator
                };
        }

        /// <summary>
        /// Builds the name of the project within the solution by walking up its parent hierarchies.
        /// </summary>
        private string FindProjectSolutionName(EnvDTE.Project project)
        {
            IVsProject vsProject = m_package.GetVsProject(project);
            string solutionName = String.Empty;
            IVsHierarchy currentHierarchy = vsProject as IVsHierarchy;

            // Each step prepends the current hierarchy's root name with a backslash. For example,
            // a project "Web" whose parent hierarchy is named "Cloud" gives "Cloud\Web". A
            // hierarchy whose name cannot be read makes the whole result null. The walk ends at
            // the first parent that is not an IVsProject, and a project without a hierarchy
            // returns String.Empty.
            while (currentHierarchy != null)
            {
                object projObj;
                if (currentHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_Name, out projObj) == VSConstants.S_OK
                    && projObj is string)
                {
                    if (String.IsNullOrEmpty(solutionName))
                        solutionName = (string)projObj;
                    else
                        solutionName = (string)projObj + "\\" + solutionName;
                }
                else
                    return null;

                IVsProject parentVsProject = null;
                object parentProj;
                if (currentHierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ParentHierarchy, out parentProj) == VSConstants.S_OK)
                    parentVsProject = parentProj as IVsProject;

                currentHierarchy = parentVsProject as IVsHierarchy;
                if (currentHierarchy == null)
                    break;
            }

            return solutionName;
        }

        private string FindProjectSolutionPath(EnvDTE.Projects projects, EnvDTE.Project project, string baseName)
        {
            // Searches only the direct members of the given collection, comparing UniqueName, and
            // returns baseName followed by the project's Name; nested projects are not found and
            // give null.
            foreach (var p in projects)
            {
                Project subProject = (Project)p;

                if (subProject.UniqueName == project.UniqueName)
                    return baseName + project.Name;
            }
            return null;
        }

        /// <summary>
        /// A non-empty StartURL is profiled as a web application at that URL; an empty or missing
        /// value gives null.
        /// </summary>
        private ProfileProcessStartInfo ExtractBrowserAppStartInfo(Project project, object buildProperties)
        {
            string startUrl = GetPropertyValue(buildProperties, "StartURL") as string;
            if (startUrl != null && startUrl.Length > 0)
            {
                return new ProfileProcessStartInfo(ProfilingType.WebApplication, startUrl);
            }
            return null;
        }

        /// <summary>
        /// The external program is profiled as a managed process with the project's start arguments
        /// and working directory, either of which may be null. An empty or missing StartProgram
        /// gives null.
        /// </summary>
        private ProfileProcessStartInfo ExtractProgramStartInfo(Project project, object buildProperties)
        {
            string path = GetPropertyValue(buildProperties, "StartProgram") as string;
            if (path != null && path.Length > 0)
            {
                ProfileProcessStartInfo processStartInfo = new ProfileProcessStartInfo(ProfilingType.Managed, path);
                processStartInfo.ProgramArguments = GetPropertyValue(buildProperties, "StartArguments") as string;
                processStartInfo.WorkingDirectory = GetPropertyValue(buildProperties, "StartWorkingDirectory") as string;

                return processStartInfo;
            }
            return null;
        }

        private ProfileProcessStartInfo ExtractWebProjectStartInfo(Project project, object buildProperties)
        {
            string startUrl = null;

            string startPage = GetPropertyValue(buildProperties, "StartPage") as string;
            string urlBase = GetPropertyValue(project.Properties, "URL") as string;

            if (startPage != null && startPage.Length > 0 && urlBase != null && urlBase.Length > 0)
            {
                startUrl = urlBase + startPage;
            }

            if (startUrl != null)
            {
                ProfileProcessStartInfo info = new ProfileProcessStartInfo(ProfilingType.WebClient, "ASP.NET");
                info.RequestUrl = startUrl;

                return info;
            }
            return null;
        }

        /// <summary>
        /// First decides the web server type and which property-name set to use, then builds a base
        /// URL for that server. The start action then sets the requested URL or a program to
        /// connect with. The info is returned only when one of the server branches set a
        /// ProfilingType other than None.
        /// </summary>
        private ProfileProcessStartInfo ExtractWebProject2StartInfo(Project project, ProjectItem projItem)
        {
            EnvDTE.Properties props = project.Properties;

            if (props != null)
            {
                VsWebSiteType webType;
                WebSiteProperties webProps;

                if (!IsWebApplication(project))
                {
                    // Web sites need an int WebSiteType. A local or remote host type is switched
                    // to IIS Express when the development server command line refers to it.
                    object oWebType = GetPropertyValue(props, "WebSiteType");
                    if (oWebType == null || !(oWebType is int))
                        return null;

                    webType = (VsWebSiteType)(int)oWebType;

                    if (webType == VsWebSiteType.LocalHost || webType == VsWebSiteType.RemoteHost)
                    {
                        if (this.UseIISExpress(project))
                            webType = VsWebSiteType.IISExpress;
                    }
                    webProps = WebSiteProps;
                }
                else
                {
                    // For web applications the IIS Express flag wins. The IIS flag gives IIS
                    // Express when the command line refers to it and local host otherwise. With
                    // neither flag the built-in development server (File) is used.
                    object oUseIIS = GetPropertyValue(props, "WebApplication.UseIIS");
                    object oUseIISExpress = GetPropertyValue(props, "WebApplication.UseIISExpress");

                    if (oUseIISExpress is bool && (bool)oUseIISExpress)
                    {
                        webType = VsWebSiteType.IISExpress;
                    }
                    else if (oUseIIS is bool && (bool)oUseIIS)
                    {
                        if (this.UseIISExpress(project))
                            webType = VsWebSiteType.IISExpress;
                        else
                            webType = VsWebSiteType.LocalHost;
                    }
                    else
                    {
                        webType = VsWebSiteType.File;
                    }

                    webProps = WebAppProps;
                }
                ProfileProcessStartInfo processStartInfo = new ProfileProcessStartInfo();

                string startUrl = "";
                int webServerPort = 0;

                string browseUrl = GetPropertyValue(props, webProps.BrowseUrl) as string;
                switch (webType)
                {
                    case VsWebSiteType.File:
                        object webPortVarObj = GetPropertyValue(props, webProps.ServerPort);
                        try
                        {
                            webServerPort = Convert.ToInt32(webPortVarObj);
                        }
                        catch (InvalidCastException) { }
                        startUrl = "http://<webdev>/";

                        string protocol;
                        string host;
                        string port;
                        string resource;
                        if (SplitUrl( browseUrl, out protocol, out host, out port, out resource))
                        {
                            if (resource.Length > 0 && resource[0] == '/')
                                resource = resource.Substring(1);

                            startUrl += resource;
                        }

                        WebDevVersion devVer = WebDevVersion.Web;
                        // TargetFramework may arrive as uint or int. Values at or above 4 << 16
                        // (262144) select Web2005, smaller ones keep Web, and any other type keeps
                        // Web.
                        object oFwkVer = GetPropertyValue(props, "TargetFramework");
                        if (oFwkVer is uint)
                        {
                            uint fwkVer = (uint)oFwkVer;
                            if (fwkVer >= (4u << 16))
                                devVer = WebDevVersion.Web2005;
                        }
                        else if (oFwkVer is int)
                        {
                            int fwkVer = (int)oFwkVer;
                            if (fwkVer >= (4 << 16))
                                devVer = WebDevVersion.Web2005;
                        }

                        processStartInfo.ProfilingType = ProfilingType.Cassini;

                        processStartInfo.WebDevVersion = devVer;
                        processStartInfo.ProgramPath = GetPropertyValue(props, webProps.FullPath) as string;
                        processStartInfo.VirtualPath = resource;

                        processStartInfo.WebPort = webServerPort;
                        break;
                    case VsWebSiteType.RemoteHost:
                    case VsWebSiteType.LocalHost:
                        // Local or remote IIS is reached as a web client using BrowseURL as the
                        // base URL.
                        processStartInfo.ProfilingType = ProfilingType.WebClient;
                        processStartInfo.AllowedProcesses = ProfilerSettings.Edition == ProfilerEdition.Enterprise ? AllowedProcess.AllDescendants : AllowedProcess.Self;
                        startUrl = browseUrl;
                        break;
                    case VsWebSiteType.IISExpress:
                        // InitIISExpressStartInfo sets the profiling type and server details; when
                        // it cannot find a site, the type is left unset and the method returns
                        // null.
                        InitIISExpressStartInfo(props, processStartInfo);
                        startUrl = browseUrl;
                        break;
                }
                if (startUrl.Length > 0 && startUrl[startUrl.Length - 1] != '/')
                    startUrl += '/';
                                
                object oStartAction = GetPropertyValue(props, webProps.StartAction);
                if (oStartAction != null)
                {
                    VsWebStartAction webStartAction = (VsWebStartAction)(int)oStartAction;

                    switch (webStartAction)
                    {
                        // The page comes from the selected item's RelativeURL or, failing that,
                        // from its local path relative to the project folder, filtered through
                        // GetValidPageName. For example, project "C:\Site" and file
                        // "C:\Site\Pages\a.aspx" give "Pages\a.aspx". Without a selected item the
                        // base URL itself is requested.
                        case VsWebStartAction.CurrentPage:
                            string pageUrl = "";
                            if (projItem != null)
                            {
                                pageUrl = GetPropertyValue(projItem.Properties, "RelativeURL") as string ?? "";
                                if (pageUrl.Length == 0)
                                {
                                    string baseFolder = GetPropertyValue(props, "LocalPath") as string;
                                    string fileFolder = GetPropertyValue(projItem.Properties, "LocalPath") as string;
                                    if (!string.IsNullOrEmpty(baseFolder) && !string.IsNullOrEmpty(fileFolder))
                                    {
                                        if (!baseFolder.EndsWith(@"\"))
                                            baseFolder += @"\";

                                        if (fileFolder.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                                        {
                                            pageUrl = GetValidPageName(fileFolder.Substring(baseFolder.Length));
                                        }
                                    }
                                }
                            }

                            processStartInfo.RequestUrl = startUrl + pageUrl;
                            break;
                        // A null start page leaves RequestUrl unset.
                        case VsWebStartAction.StartPage:
                            string startPage = GetPropertyValue(props, webProps.StartPage) as string;
                            if (startPage != null)
                                processStartInfo.RequestUrl = startUrl + startPage;
                            break;
                        // The request is replaced by an external program that connects to the
                        // server; RequestUrl is not set.
                        case VsWebStartAction.Program:
                            string startProg = GetPropertyValue(props, "StartProgram") as string;
                            if (startProg != null)
                            {
                                System.Diagnostics.ProcessStartInfo connProcessInfo = new System.Diagnostics.ProcessStartInfo();
                                connProcessInfo.FileName = startProg;
                                connProcessInfo.Arguments = GetPropertyValue(props, "StartArguments") as string;
                                connProcessInfo.WorkingDirectory = GetPropertyValue(props, "StartWorkingDirectory") as string;

                                processStartInfo.ConnectStartInfo = connProcessInfo;
                            }
                            break;
                        // The absolute StartURL is used as is, ignoring the base URL computed
                        // above.
                        case VsWebStartAction.Url:
                            processStartInfo.RequestUrl = GetPropertyValue(props, "StartURL") as string;
                            break;
                    }
                }

                if (processStartInfo.ProfilingType != ProfilingType.None)
                    return processStartInfo;
            }

            return null;
        }

        /// <summary>
        /// Takes the IIS URL and development server command line from the web application property
        /// or the web site property. The port is parsed with System.Uri, which reports 80 for an
        /// http URL without an explicit port; a parse failure is logged and leaves 0. The
        /// IISExpress profiling type is set only when the port is nonzero, the command line exists
        /// and it names a site. AllowedProcesses is set in every case.
        /// </summary>
        private void InitIISExpressStartInfo(EnvDTE.Properties props, ProfileProcessStartInfo processStartInfo)
        {
            string iisUrl = GetPropertyValue(props, "WebApplication.IISUrl") as string;
            if (string.IsNullOrEmpty(iisUrl))
                iisUrl = GetPropertyValue(props, "BrowseURL") as string;

            string developmentServerCommandLine = GetPropertyValue(props, "WebApplication.DevelopmentServerCommandLine") as string;
            if (string.IsNullOrEmpty(developmentServerCommandLine))
                developmentServerCommandLine = GetPropertyValue(props, "DevelopmentServerCommandLine") as string;

            int port = 0;
            if (iisUrl != null)
            {
                try
                {
                    System.Uri url = new System.Uri(iisUrl);
                    port = url.Port;
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;

                    dbgLogger.Warn("Failed to parse IISUrl", ex);
                }
            }
            // The bitness choice from the registry is applied to RunAs64Bit even when no site is
            // found, and it also selects which IIS Express executable path is used.
            bool useIIS64Bit = GetUseIISExpress64();

            processStartInfo.RunAs64Bit = useIIS64Bit;
            if (port != 0 && !String.IsNullOrEmpty(developmentServerCommandLine))
            {
                // For example, the command line "/site:Web1 /apppool:Pool1" gives site "Web1", app
                // pool "Pool1" and an empty config path.
                string site = ExtractIisExpressArgument(developmentServerCommandLine, IisExpressSiteArg);
                string iisConfigPath = ExtractIisExpressArgument(developmentServerCommandLine, IisExpressConfigArg);
                string siteAppPool = ExtractIisExpressArgument(developmentServerCommandLine, IisExpressAppPoolArg);

                if (!String.IsNullOrEmpty(site))
                {
                    processStartInfo.ProfilingType = ProfilingType.IISExpress;
                    processStartInfo.ProgramPath = IisExpressHelper.GetIisExpressPath(useIIS64Bit);
                    processStartInfo.WebPort = port;
                    processStartInfo.IISExpressConfig = iisConfigPath;
                    processStartInfo.IISExpressAppPool = siteAppPool;
                    processStartInfo.Site = site;
                }
            }

            processStartInfo.AllowedProcesses = ProfilerSettings.Edition == ProfilerEdition.Enterprise ? AllowedProcess.AllDescendants : AllowedProcess.Self;
        }

        /// <summary>
        /// The user registry root is checked before the application root, and the first hive that
        /// holds an int value decides. When neither does, 64-bit IIS Express is not used. Both keys
        /// are disposed after use.
        /// </summary>
        private bool GetUseIISExpress64()
        {
            using (RegistryKey key = Package.UserRegistryRoot)
            {
                bool? useIis = GetUseIISExpress64(key);
                if (useIis.HasValue)
                    return useIis.Value;
            }
            using (RegistryKey key = Package.ApplicationRegistryRoot)
            {
                bool? useIis = GetUseIISExpress64(key);
                if (useIis.HasValue)
                    return useIis.Value;
            }
            return false;
        }

        /// <summary>
        /// The "WebProjects" subkey is opened read-only. An int value gives true when nonzero, and
        /// a missing key or a non-int value gives null so the caller tries the next root.
        /// </summary>
        private bool? GetUseIISExpress64(RegistryKey registryRoot)
        {
            if (registryRoot != null)
            {
                using (RegistryKey webHive = registryRoot.OpenSubKey("WebProjects"))
                {
                    if (webHive != null)
                    {
                        object val = webHive.GetValue("Use64BitIISExpress");
                        if (val is int)
                            return ((int)val != 0);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the first "/arg:" case-insensitively. A quoted value runs to the next quote, and
        /// an unclosed quote gives "". An unquoted value ends at a space, a quote or the end of the
        /// line. For example, "/site:\"My Site\" /apppool:Pool1" gives "My Site" for site and
        /// "Pool1" for apppool. A missing argument gives "".
        /// </summary>
        private static string ExtractIisExpressArgument(string cmdLine, string arg)
        {
            string searchArg = "/" + arg + ":";
            string argVal = string.Empty;
            int index = cmdLine.IndexOf(searchArg, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                index += searchArg.Length;
                if (cmdLine[index] == '"')
                {
                    ++index;
                    int endQuote = cmdLine.IndexOf('"', index);
                    if (endQuote >= 0)
                    {
                        argVal = cmdLine.Substring(index, endQuote - index);
                    }
                }
                else
                {
                    int endIndex = cmdLine.IndexOfAny(new char[] { ' ', '"' }, index);
                    if (endIndex < 0)
                        endIndex = cmdLine.Length;
                    argVal = cmdLine.Substring(index, endIndex - index);
                }
            }
            return argVal;
        }

        /// <summary>
        /// Strips extensions from the end until a known page extension is found, comparing in
        /// lowercase. For example, "Default.aspx.cs" drops ".cs" and returns "Default.aspx".
        /// "Code.cs" drops ".cs", leaving "Code" with no extension, so the result is "".
        /// </summary>
        private string GetValidPageName(string pageName)
        {
            while (true)
            {
                if (!Path.HasExtension(pageName))
                    return "";

                string ext = Path.GetExtension(pageName).ToLower();
                foreach (string validPageExt in ValidPageExtensions)
                {
                    if (ext == validPageExt)
                        return pageName;
                }

                // Keep stripping away extensions until we find a known one.
                pageName = pageName.Substring(0, pageName.Length - ext.Length);
            }
        }

        /// <summary>
        /// Extracts a web client start info from the start URL of the project.
        /// </summary>
        /// <param name="project"></param>
        /// <param name="buildProperties"></param>
        /// <returns>A start info if successful, otherwise null</returns>
        private ProfileProcessStartInfo ExtractUrlStartInfo(Project project, object buildProperties)
        {
            string startUrl = GetPropertyValue(buildProperties, "StartURL") as string;

            // An empty StartURL is treated like a missing one and yields null.
            if (startUrl != null && startUrl.Length > 0)
            {
                ProfileProcessStartInfo info = new ProfileProcessStartInfo(ProfilingType.WebClient, "ASP.NET");
                info.RequestUrl = startUrl;

                return info;
            }

            return null;
        }

        /// <summary>
        /// Rejects class libraries first through CheckStartLocalProject, which throws. The program
        /// path is project folder, output path and output file name joined with Path.Combine. For
        /// example, "C:\Proj", "bin\Debug\" and "App.exe" give "C:\Proj\bin\Debug\App.exe". Any
        /// missing part gives null.
        /// </summary>
        private ProfileProcessStartInfo ExtractLocalProjectStartInfo(Project project, object buildProperties)
        {
            CheckStartLocalProject(project);

            string fullPath = GetPropertyValue(project.Properties, "FullPath") as string;
            string outputPath = GetPropertyValue(buildProperties, "OutputPath") as string;
            string outputFilename = GetPropertyValue(project.Properties, "OutputFileName") as string;

            if (fullPath != null && fullPath.Length > 0 &&
                outputPath != null && outputPath.Length > 0 &&
                outputFilename != null && outputFilename.Length > 0)
            {
                string path = Path.Combine(fullPath, outputPath);
                path = Path.Combine(path, outputFilename);

                ProfileProcessStartInfo processStartInfo = new ProfileProcessStartInfo(ProfilingType.Managed, path);

                processStartInfo.ProgramArguments = GetPropertyValue(buildProperties, "StartArguments") as string;
                processStartInfo.WorkingDirectory = GetPropertyValue(buildProperties, "StartWorkingDirectory") as string;
                return processStartInfo;
            }
            return null;
        }

        /// <summary>
        /// Only a value that converts to OutputTypeLibrary throws, and that ProfilerException is
        /// rethrown. Any conversion error is swallowed, so a project with an unreadable output type
        /// is allowed.
        /// </summary>
        private void CheckStartLocalProject(EnvDTE.Project project)
        {
            object oOutType = GetPropertyValue(project.Properties, "OutputType");
            if (oOutType != null)
            {
                try
                {
                    int outType = Convert.ToInt32(oOutType);
                    if (outType == OutputTypeLibrary)
                        throw new ProfilerException("A project with an Output Type of Class Library cannot be profiled directly.");
                }
                catch (ProfilerException)
                {
                    throw;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Looks for the app in the "AppX" folder under the project's output path. A found app
        /// gives a complete info. Otherwise, when allowUninstalled is true, it returns an info that
        /// names only the folder, which UpdateStartInfo resolves after the build.
        /// ExtractProcessStartInfo always passes true.
        /// </summary>
        private ProfileProcessStartInfo ExtractWinStoreStartInfo(Project project, bool allowUninstalled)
        {
            EnvDTE.Properties buildProps = Package.GetProjectBuildProperties(project, false);
            string fullPath = GetPropertyValue(project.Properties, "FullPath") as string;
            string outputPath = GetPropertyValue(buildProps, "OutputPath") as string;
            string outputFilename = GetPropertyValue(project.Properties, "OutputFileName") as string;

            if (!String.IsNullOrEmpty(fullPath) && !String.IsNullOrEmpty(outputPath) && !String.IsNullOrEmpty(outputFilename))
            {
                string path = Path.Combine(Path.Combine(fullPath, outputPath), "AppX");
                var app = WinStoreHelper.GetAppFromFolder(path);
                if (app != null)
                    return new ProfileProcessStartInfo(app);
                else if( allowUninstalled )
                    return new ProfileProcessStartInfo(ProfilingType.WinStoreApp, path);
            }

            return null;
        }

        /// <summary>
        /// The start action is read from the Silverlight debug start action property. SpecificPage
        /// requests the start page joined to the project folder as a file path. DynamicPage and
        /// OutOfBrowser start the XAP file under the output path with DynamicHtml or no HTML start
        /// type. Any other action or a missing value gives null. The local 'initialized' is
        /// unrelated to the field of the same name.
        /// </summary>
        private ProfileProcessStartInfo ExtractSilverlightStartInfo(Project project)
        {
            MemProfilerVsPackage package = m_package;

            EnvDTE.Properties buildProps = package.GetProjectBuildProperties(project, false);
            if (buildProps != null)
            {
                VsSilverlightStartAction startAction = VsSilverlightStartAction.None;

                object o = GetPropertyValue(project.Properties, "SilverlightProject.DebugStartAction");
                if (o is int)
                    startAction = (VsSilverlightStartAction)(int)o;

                ProfileProcessStartInfo processStartInfo = new ProfileProcessStartInfo();
                processStartInfo.ProfilingType = ProfilingType.Silverlight;

                bool initialized = false;

                switch (startAction)
                {
                    case VsSilverlightStartAction.SpecificPage:
                        {
                            string startPageUrl = GetPropertyValue(project.Properties, "SilverlightProject.StartPageUrl") as string;
                            string projectFolder = GetPropertyValue(project.Properties, "FullPath") as string;

                            if (!String.IsNullOrEmpty(startPageUrl) && !String.IsNullOrEmpty(projectFolder))
                            {
                                string path = Path.Combine(projectFolder, startPageUrl);

                                processStartInfo.SilverlightStartType = SilverlightStartType.SpecificPage;
                                processStartInfo.RequestUrl = path;

                                initialized = true;
                            }
                        }
                        break;
                    case VsSilverlightStartAction.DynamicPage:
                    case VsSilverlightStartAction.OutOfBrowser:
                        {
                            string xapFilename = GetPropertyValue(project.Properties, "SilverlightProject.XapFilename") as string;
                            string projectFolder = GetPropertyValue(project.Properties, "FullPath") as string;
                            string outputPath = GetPropertyValue(buildProps, "OutputPath") as string;

                            if (!String.IsNullOrEmpty(xapFilename) && !String.IsNullOrEmpty(projectFolder) && !String.IsNullOrEmpty(outputPath))
                            {
                                string path = Path.Combine(Path.Combine(projectFolder, outputPath), xapFilename);
                                processStartInfo.SilverlightStartType = startAction == VsSilverlightStartAction.DynamicPage ?
                                    SilverlightStartType.DynamicHtml : SilverlightStartType.None;

                                processStartInfo.ProgramPath = path;

                                initialized = true;
                            }
                        }
                        break;

                }

                if (initialized)
                    return processStartInfo;
            }
            return null;
        }

        /// <summary>
        /// IsWebApplication, IsAzureProject, IsSilverlightApplication and IsFSharpApplication each
        /// fetch the project's type GUID list from the package and report whether it contains one
        /// specific GUID.
        /// </summary>
        private bool IsWebApplication(Project project)
        {
            bool isWebProject = false;

            Guid[] typeGuids = Package.GetProjectTypeGuids(project);
            if (Array.IndexOf(typeGuids, WebApplicationProjectTypeGuid) >= 0)
                isWebProject = true;

            return isWebProject;
        }

        private bool IsAzureProject(Project project)
        {
            bool isAzureProject = false;

            Guid[] typeGuids = Package.GetProjectTypeGuids(project);
            if (Array.IndexOf(typeGuids, AzureProjectTypeGuid) >= 0)
                isAzureProject = true;

            return isAzureProject;
        }

        private bool IsSilverlightApplication(Project project)
        {
            bool isSlApp = false;
            Guid[] typeGuids = Package.GetProjectTypeGuids(project);
            if (Array.IndexOf(typeGuids, SilverlightApplicationProjectTypeGuid) >= 0)
                isSlApp = true;
            return isSlApp;
        }

        /// <summary>
        /// Stops at the first store-app GUID found in the project's type list.
        /// </summary>
        private bool IsWinStoreApplication(Project project)
        {
            bool isApp = false;
            var typeGuids = Package.GetProjectTypeGuids(project);
            foreach (var typeGuid in WinStoreAppProjectTypeGuids)
            {
                if (Array.IndexOf(typeGuids, typeGuid) >= 0)
                {
                    isApp = true;
                    break;
                }
            }
            return isApp;
        }

        private bool IsFSharpApplication(Project project)
        {
            Guid[] typeGuids = Package.GetProjectTypeGuids(project);
            return Array.IndexOf(typeGuids, FSharpApplicationProjectTypeGuid) >= 0;
        }

        /// <summary>
        /// Answers true only when IIS Express is installed and the project's development server
        /// command line contains "IISExpress", ignoring case. Web applications read the
        /// WebApplication property. Web sites read it only for local or remote host types. A
        /// non-fatal exception gives false and a fatal one is rethrown.
        /// </summary>
        bool UseIISExpress(Project project)
        {
            if (IisExpressHelper.IsIisExpressInstalled)
            {
                try
                {
                    string commandLine = null;
                    var props = project.Properties;
                    if (props != null)
                    {
                        if (IsWebApplication(project))
                        {
                            commandLine = GetPropertyValue(props, "WebApplication.DevelopmentServerCommandLine") as string;
                        }
                        else
                        {
                            object oWebType = GetPropertyValue(props, "WebSiteType");
                            if (oWebType is int)
                            {
                                VsWebSiteType webType = (VsWebSiteType)(int)oWebType;
                                if (webType == VsWebSiteType.LocalHost || webType == VsWebSiteType.RemoteHost)
                                    commandLine = GetPropertyValue(props, "DevelopmentServerCommandLine") as string;
                            }
                        }

                        if (commandLine != null && commandLine.IndexOf("IISExpress", StringComparison.InvariantCultureIgnoreCase) >= 0)
                            return true;
                    }
                }
                catch (Exception ex)
                {
                    if (ExceptionManager.IsFatalException(ex))
                        throw;
                }
            }
            return false;
        }

        /// <summary>
        /// On a match the four groups of urlRegEx are returned, with port "" when absent. On no
        /// match every out value is "" and the result is false, so callers can use them without
        /// null checks.
        /// </summary>
        static bool SplitUrl( string url, out string protocol, out string host,
            out string port, out string resource )
        {
            Match m = urlRegEx.Match( url );
            if( m.Success )
            {
                protocol = m.Groups[1].Value;
                host = m.Groups[2].Value;
                port = m.Groups[3].Value;
                resource = m.Groups[4].Value;

                return true;
            }
            protocol = "";
            host = "";
            port = "";
            resource = "";
            return false;
        }

        /// <summary>
        /// A malformed URL gives false unless the exception is fatal, which is rethrown.
        /// </summary>
        static bool IsLocalHost( string url )
        {
            try
            {
                Uri uri = new Uri( url );

                return uri.IsLoopback;
            }
            catch( Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex))
                    throw;
            }

            return false;
        }

        // Somewhat forgiving function which returns a property value from a set of properties.
        // Returns null if no property value is found.
        static object GetPropertyValue(EnvDTE.Properties props, string name)
        {
            // Scans the collection linearly, reading each item's Name and Value through late-bound
            // InvokeMember so COM automation objects work. The name comparison is exact and
            // case-sensitive, and the first match wins. Items whose Name cannot be read are
            // skipped. A null collection or a failing Value read returns null.
            try
            {
                foreach (object vsProperty in props)
                {
                    string vsPropertyName = null;
                    try
                    {
                        vsPropertyName = vsProperty.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, vsProperty, null).ToString();
                    }
                    catch (System.Exception) { }

                    if (vsPropertyName == name)
                    {
                        return vsProperty.GetType().InvokeMember("Value", BindingFlags.GetProperty, null, vsProperty, null);
                    }
                }
            }
            catch (System.Exception) { }
            return null;
        }

        /// <summary>
        /// A DTE Properties collection is delegated to the scan above; any other object is searched
        /// for a public instance property of that name by reflection. A null object or a failing
        /// getter gives null.
        /// </summary>
        static object GetPropertyValue(object obj, string name)
        {
            if (obj is EnvDTE.Properties)
                return GetPropertyValue((EnvDTE.Properties)obj, name);

            try
            {
                PropertyInfo prop = obj.GetType().GetProperty(name);
                if (prop != null)
                {
                    return prop.GetValue(obj, null);
                }
            }
            catch (Exception) { }
            return null;
        }

        internal bool RunTestsUnderProfiler
        {
            get { return runTestsUnderProfiler; }
        }

        /// <summary>
        /// Makes sure the test-runner client exists, rethrowing on failure into the catch below.
        /// Turning the flag on starts or reuses the test session. Only the call that turns the flag
        /// on sends the client the profiler callback CLSID and connector pipe name. Every other
        /// call, including a repeated true, sends an empty GUID and empty pipe name.
        /// </summary>
        internal void SetRunTestsUnderProfiler(bool value)
        {
            try
            {
                if (InitTestRunnerClient(true))
                {
                    ActiveSession testSession = null;
                    if (runTestsUnderProfiler != value)
                    {
                        runTestsUnderProfiler = value;
                        if (runTestsUnderProfiler)
                        {
                            InitTestSession();
                            testSession = activeTestSession;
                        }
                    }

                    if (testRunnerClient != null)
                    {
                        if (testSession != null)
                            testRunnerClient.UpdateEnvironment(ProfilerSettings.ProfilerCallbackClsId, connectorPipeName);
                        else
                            testRunnerClient.UpdateEnvironment(Guid.Empty, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                dbgLogger.Error("Failed to initialize test runner.", ex);
                // Any failure, including a missing client assembly or a test session that did not
                // start, is logged and shown as an error box.
                ShowMessageBox("Failed to initialize profiler test runner. If this problem persists, please contact GaltaVan Software at support@galtavan.example.",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A running test session is reused. Otherwise a hidden view and a local session of the
        /// TestRunner type are created inside the presenter's task scope, with AutoStop off and
        /// StateChanged subscribed. The session is started synchronously and its connector pipe
        /// name is stored. activeTestSession is assigned only after a successful start, so a
        /// failure leaves it null. Release is called in every case.
        /// </summary>
        private ActiveSession InitTestSession()
        {
            using (Logger.LogScope(dbgLogger, "InitTestSession"))
            {
                ActiveSession currentSession = activeTestSession;
                if (currentSession == null || currentSession.State == ActiveSessionState.Stopped)
                {
                    testSessionPresenter = (ProfilerMainPresenter)CreateView(false);
                    ProfileProcessStartInfo startInfo = new ProfileProcessStartInfo(ProfilingType.TestRunner, null);
                    ActiveSession session = null;
                    activeTestSession = null;
                    try
                    {
                        using (testSessionPresenter.TaskScheduler.BeginTask())
                        {
                            ProfilerProject project = this.ActiveProject;
                            session = CreateLocalSession(project, startInfo, null, null, null, testSessionPresenter.Comparison, true, null);
                            session.SessionCallbacks = testSessionPresenter.CreateSessionCallbacks();
                            session.StateChanged += testSession_StateChanged;
                            session.AutoStop = false;

                            OpInfo opInfo = new OpInfo();
                            // Blocking Wait with TimeSpan.MaxValue holds the caller until the
                            // start finishes; a failure surfaces as an AggregateException.
                            session.StartAsync(TimeSpan.MaxValue, opInfo.Token).Wait();
                            connectorPipeName = session.GetConnectorPipeName(session.StartInfo);
                            activeTestSession = session;
                        }
                    }
                    finally
                    {
                        if (session != null)
                            session.Release();
                    }
                }

                return activeTestSession;
            }
        }

        /// <summary>
        /// Sends the client an empty GUID and pipe name; failures are only logged, so this can be
        /// called during teardown.
        /// </summary>
        internal void ClearTestEnvironment()
        {
            try
            {
                if (testRunnerClient != null)
                    testRunnerClient.UpdateEnvironment(Guid.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                dbgLogger.Error("ClearTestEnvironment failed.", ex);
            }
        }

        /// <summary>
        /// Picks the client assembly by Visual Studio major version, checking 15 or higher first,
        /// then 14, 12 and 11; for example, major 13 uses the name chosen for 12. Lower versions
        /// have no name and throw. The assembly is loaded from this assembly's folder, and the
        /// implementation type is created through its parameterless constructor. Errors are logged
        /// and rethrown only when throwOnError is set. An existing client is never replaced.
        /// </summary>
        private bool InitTestRunnerClient(bool throwOnError)
        {
            if (testRunnerClient == null)
            {
                try
                {
                    Version devEnvVersion = Package.DevEnvVersion;
                    string clientAssemblyName = null;
                    if (devEnvVersion.Major >= 15)
                        clientAssemblyName = "NmpTestRunnerClient2017";
                    else if (devEnvVersion.Major >= 14)
                        clientAssemblyName = "NmpTestRunnerClient2015";
                    else if (devEnvVersion.Major >= 12)
                        clientAssemblyName = "NmpTestRunnerClient2013";
                    else if (devEnvVersion.Major >= 11)
                        clientAssemblyName = "NmpTestRunnerClient2012";

                    if (clientAssemblyName != null)
                    {
                        Assembly clientAssembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), clientAssemblyName + ".dll"));
                        if (clientAssembly != null)
                        {
                            ConstructorInfo ctor = clientAssembly.GetType("GaltaVan.Profiler.VsIntegration.NmpTestRunner.NmpTestRunnerClientImpl", true).GetConstructor(Type.EmptyTypes);
                            if (ctor != null)
                                testRunnerClient = (NmpTestRunnerClient)ctor.Invoke(null);
                            else
                                throw new InvalidOperationException("NmpTestRunnerImpl ctor not found.");
                        }
                        else
                        {
                            throw new InvalidOperationException(string.Format("Failed to load NmpTestRunnerClient assembly '{0}.", clientAssemblyName));
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException(string.Format("Failed to locate matching NmpTestRunnerClient assembly '{0}.", clientAssemblyName));
                    }
                }
                catch (Exception ex)
                {
                    dbgLogger.Error("Failed to initialize NmpTestRunnerClient.", ex);
                    if (throwOnError)
                        throw;
                }
            }

            return testRunnerClient != null;
        }

        /// <summary>
        /// When the test session stops, the client environment is cleared and the test fields are
        /// reset before SetRunTestsUnderProfiler(false) runs. Because of that order, a later
        /// InitTestSession creates a new session. The flag is switched off and the environment
        /// cleared once more.
        /// </summary>
        private void testSession_StateChanged(object sender, SessionStateEventArgs e)
        {
            if (e.State == ActiveSessionState.Stopped)
            {
                ClearTestEnvironment();
                testSessionPresenter = null;
                activeTestSession = null;
                SetRunTestsUnderProfiler(false);
            }
        }
    }
}
