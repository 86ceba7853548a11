using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using System.Diagnostics.CodeAnalysis;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler;
using GaltaVan.NetMemProfiler.ViewModels;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    /// </summary>
    /// <remarks>
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    /// <para>
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </para>
    /// </remarks>
    [Guid("75BE0DED-34D2-4BE6-A787-F017018E0D32")]
    public class ProjectsToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Create an instance of the ProjectsToolWindow class.
        /// </summary>
        public ProjectsToolWindow() : 
            base(null)
        {
            // Projects are not available in the Standard edition, and the shared application must
            // already exist before this window is built.
            dbgLogger.Info("ProjectsToolWindow .ctor");
            if (ProfilerSettings.Edition == ProfilerEdition.Standard)
                throw new InvalidOperationException("Cannot create a projects tool window in the Standard edition.");

            if (VsProfilerApplication.Instance == null)
                throw new InvalidOperationException("VsProfilerApplication.Instance must be initialized.");


            // The icon is entry 18 in bitmap resource 301.
            this.BitmapResourceID = 301;
            this.BitmapIndex = 18;

            m_projectsControl = new GaltaVan.NetMemProfiler.Views.ProjectsView();
            // Uses the application's shared presenter, so every window shows the same projects
            // model.
            projectsPresenter = VsProfilerApplication.Instance.ProjectsPresenter;
            projectsModel = projectsPresenter.ViewModel;
            m_projectsControl.DataContext = projectsModel;
            
            projectsModel.PropertyChanged += projectsViewModel_PropertyChanged;
            
            // Only the first window created is exposed through GlobalProjectsControl.
            if (s_projectsControl == null)
                s_projectsControl = m_projectsControl;

            dbgLogger.Info("ProjectsToolWindow .ctor leave");
        }

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.FullName);
        private static GaltaVan.NetMemProfiler.Views.ProjectsView s_projectsControl;
        private NetMemProfiler.Views.ProjectsView m_projectsControl;

        private GaltaVan.NetMemProfiler.Presenters.ProjectsPresenter projectsPresenter;
        private GaltaVan.NetMemProfiler.ViewModels.ProjectsViewModel projectsModel;
        private ITrackSelection trackSelection;
        private SelectionContainer selectionContainer = new SelectionContainer();

        public ProfilerProject SelectedProject
        {
            // Passes true to the presenter when asking for the selected project.
            get { return projectsPresenter.GetSelectedProject(true); }
        }

        public static GaltaVan.NetMemProfiler.Views.ProjectsView GlobalProjectsControl
        {
            get { return s_projectsControl; }
        }

        #region Overridden Tool Window implementation

        /// <summary>
        /// Called when the tool window is instantiated. The base ToolWindowPane's implementation
        /// must be called in order to hook up the IServiceProvider.
        /// </summary>
        protected override void OnCreate()
        {
            base.OnCreate();            
        }

        /// <summary>
        /// This method is called after the Microsoft.VisualStudio.Package.ToolWindowPane.Frame has been created 
        /// and either FrameMode.ShowFrame or FrameMode.Show was specified as the frame mode. This method calls 
        /// the Microsoft.VisualStudio.Package.ToolWindowPane.OnToolWindowCreated() overload that must be implemented 
        /// by subclasses. If you need to override this method, be sure to call the base implementation or you will 
        /// not receive your call to the Microsoft.VisualStudio.Package.ToolWindowPane.OnToolWindowCreated() overload.
        /// </summary>
        public override void OnToolWindowCreated()
        {
            dbgLogger.Info("OnToolWindowCreated");
            base.OnToolWindowCreated();

            // Set the Caption for the window
            this.Caption = "Profiler Projects Explorer";
            // Starts with an empty selection, then fills it with the current nodes.
            this.trackSelection = (ITrackSelection)GetService(typeof(STrackSelection));
            this.selectionContainer.SelectableObjects = null;
            this.selectionContainer.SelectedObjects = null;
            this.trackSelection.OnSelectChange(selectionContainer);
            
            UpdateSelectionContainer();

            dbgLogger.Info("OnToolWindowCreated leave");
        }

        private void projectsViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to the selected nodes updates the Properties window.
            if (e.PropertyName == "SelectedNodes")
            {
                UpdateSelectionContainer();
            }
        }

        /// <summary>
        /// Before OnToolWindowCreated there is no selection tracker, so changes are ignored until
        /// then.
        /// </summary>
        private void UpdateSelectionContainer()
        {
            if (this.trackSelection!= null)
            {
                ICollection selectedNodes = projectsModel.SelectedNodes;

                ArrayList selectedObjects = new ArrayList();

                if (selectedNodes != null)
                {
                    foreach (object node in selectedNodes)
                    {
                        ProjectTreeItem child = node as ProjectTreeItem;
                        if (child != null)
                        {
                            // Projects are wrapped so the property browser shows their settings
                            // pages, while other node data goes in as it is and null data is
                            // skipped.
                            if (child.Data is ProfilerProject)
                                selectedObjects.Add(new ProjectProperties((ProfilerProject)child.Data));
                            else if (child.Data != null)
                                selectedObjects.Add(child.Data);
                        }
                    }
                }
                // The selectable and selected objects are the same list, so the property browser
                // can show only what is selected.
                selectionContainer.SelectedObjects = selectedObjects;
                selectionContainer.SelectableObjects = selectedObjects;
                trackSelection.OnSelectChange(selectionContainer);
            }
        }

        #endregion

        [SuppressMessage("Microsoft.Security", "CA2122:DoNotIndirectlyExposeMethodsWithLinkDemands")]
        public override object Content
        {
            get
            {
                return m_projectsControl;
            }

            set
            {
                // The content is fixed at the projects view made in the constructor.
                throw new InvalidOperationException("Cannot change Projects tool window content");
            }
        }
    }


    /// <summary>
    /// This class implements the ISpecifyPropertyPages interface and exposes the general
    /// options property page.
    /// </summary>
    public class PropertyPagesObject : Microsoft.VisualStudio.OLE.Interop.ISpecifyPropertyPages
    {
        #region ISpecifyPropertyPages Members
        /// <summary>
        /// The method is called, to get property pages that are supported by the envirionment. Here we return
        /// the CAUUID strcture to contain the GUIDs of the property pages
        /// </summary>
        /// <param name="pPages">CAUUID structure to hold the list of GUIDs</param>
        public void GetPages(Microsoft.VisualStudio.OLE.Interop.CAUUID[] pPages)
        {
            Guid[] guidList = { typeof(GeneralOptionsDialogPage).GUID };
            // The caller owns the returned array memory, which comes from AllocCoTaskMem and is
            // freed by the COM caller through CoTaskMemFree.
            pPages[0] = CreateCAUUIDFromGuidArray(guidList);
        }

        /// <summary>
        /// Create a CAUUID structure from an array of GUIDs.
        /// </summary>
        /// <param name="guids">The GUIDs to place in the structure.</param>
        private static Microsoft.VisualStudio.OLE.Interop.CAUUID CreateCAUUIDFromGuidArray(Guid[] guids)
        {
            Microsoft.VisualStudio.OLE.Interop.CAUUID cauuidPages = new Microsoft.VisualStudio.OLE.Interop.CAUUID();
            // With a null array the structure keeps zero elements and a null pointer.
            if (guids != null)
            {
                // Initialize the structure
                cauuidPages.cElems = (uint)guids.Length;
                // A GUID takes 16 bytes, so three GUIDs need 48 bytes, laid out one after another.
                int guidSize = Marshal.SizeOf(typeof(Guid));
                cauuidPages.pElems = Marshal.AllocCoTaskMem(guids.Length * guidSize);

                // Copy the required GUIDs
                IntPtr structData = cauuidPages.pElems;
                for (int i = 0; i < guids.Length; i++)
                {
                    Marshal.StructureToPtr(guids[i], structData, false);
                    // ToInt64 keeps the pointer arithmetic correct on both 32-bit and 64-bit
                    // processes.
                    structData = new IntPtr(structData.ToInt64() + guidSize);
                }
            }

            // return the CAUUID structure
            return cauuidPages;
        }
        #endregion
    }

    [Guid("2EC4D0CD-B3E5-46f2-810E-EE150C6CE377")]
    [ComVisible(true)]
    public class ProjectProperties : Microsoft.VisualStudio.OLE.Interop.ISpecifyPropertyPages
    {
        private ProfilerProject m_project;

        internal ProjectProperties(ProfilerProject project)
        {
            m_project = project;
        }

        [Browsable(false)]
        public ProfilerProject Project
        {
            get { return m_project; }
        }

        public string Name
        {
            get { return m_project.Name; }
        }

        public string FilePath
        {
            get { return m_project.FilePath; }
        }

        public override string ToString()
        {
            // This text is what the property browser shows as the name of the selected object.
            return ".NET Memory Profiler Project Properties";
        }

        #region ISpecifyPropertyPages Members
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "pPages")]
        public void GetPages(
            Microsoft.VisualStudio.OLE.Interop.CAUUID[] pPages
            )
        {
            // The order of this list is the order of the tabs in the property pages dialog.
            Guid[] guidList = { typeof(ProfilingLevelOptionsDialogPage).GUID , 
                                typeof(InstanceTrackingOptionsDialogPage).GUID,
                                typeof(GeneralOptionsDialogPage).GUID,
                                typeof(LaunchOptionsDialogPage).GUID ,
                                typeof(CallStackSettingsDialogPage).GUID};
            // The returned memory belongs to the COM caller, as in PropertyPagesObject.
            pPages[0] = CreateCAUUIDFromGuidArray(guidList);
        }

        /// <summary>
        /// Create a CAUUID structure from an array of GUIDs.
        /// </summary>
        /// <param name="guids">The GUIDs to place in the structure.</param>
        [SuppressMessage("Microsoft.Naming", "CA1726:UsePreferredTerms", MessageId = "pPages")]
        private static Microsoft.VisualStudio.OLE.Interop.CAUUID CreateCAUUIDFromGuidArray(Guid[] guids)
        {
            Microsoft.VisualStudio.OLE.Interop.CAUUID cauuidPages = new Microsoft.VisualStudio.OLE.Interop.CAUUID();
            if (guids != null)
            {
                // Initialize the structure
                cauuidPages.cElems = (uint)guids.Length;
                int guidSize = Marshal.SizeOf(typeof(Guid));
                cauuidPages.pElems = Marshal.AllocCoTaskMem(guids.Length * guidSize);

                // Copy the required GUIDs
                IntPtr structData = cauuidPages.pElems;
                for (int i = 0; i < guids.Length; i++)
                {
                    Marshal.StructureToPtr(guids[i], structData, false);
                    structData = new IntPtr(structData.ToInt64() + guidSize);
                }
            }

            // return the CAUUID structure
            return cauuidPages;
        }

        #endregion
    }
}
