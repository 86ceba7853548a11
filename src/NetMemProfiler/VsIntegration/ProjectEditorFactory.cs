/*
 * Creates the profiler project editor when the shell opens a project document with this editor
 * type. SetSite keeps the shell's service provider. CreateEditorInstance has the application
 * finish its initialization, checks the open flags and refuses existing document data. It then
 * builds one ProjectEditorPane and returns it as both the document view and the document data.
 * MapLogicalView and Close only report success.
 */
using System;

using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using OleInterop = Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.OLE.Interop;

using GaltaVan.Diagnostics;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    [Guid("3020F44A-8468-4FE3-9645-23CE6D4CB399")]
    public class ProjectEditorFactory : IVsEditorFactory
    {
        private VsProfilerApplication m_application;
        private OleInterop.IServiceProvider vsServiceProvider;
        internal ProjectEditorFactory(VsProfilerApplication application)
        {
            m_application = application;
        }

        #region IVsEditorFactory Members

        private static readonly ILogger dbgLogger = LoggerManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.FullName);

        public int SetSite(Microsoft.VisualStudio.OLE.Interop.IServiceProvider psp)
        {
            this.vsServiceProvider = psp;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Every logical view maps to the default physical view, which is reported as a null name;
        /// no view is rejected.
        /// </summary>
        public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
        {
            // initialize out parameters
            pbstrPhysicalView = null;

            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid, IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption, out Guid pguidCmdUI, out int pgrfCDW)
        {
            // Initialize output parameters
            ppunkDocView = IntPtr.Zero;
            ppunkDocData = IntPtr.Zero;
            pguidCmdUI = Guid.Empty;
            pgrfCDW = 0;
            pbstrEditorCaption = null;

            // Initialization runs before any argument check, so a failing DoInitialize reports
            // E_FAIL even for calls the checks below would reject.
            if ( !m_application.DoInitialize())
                return VSConstants.E_FAIL;

            // Validate inputs
            if ((grfCreateDoc & (VSConstants.CEF_OPENFILE | VSConstants.CEF_SILENT)) == 0)
            {
                // With neither CEF_OPENFILE nor CEF_SILENT set, the call is not an open request
                // this editor accepts.
                return VSConstants.E_INVALIDARG;
            }
            if (punkDocDataExisting != IntPtr.Zero)
            {
                // The pane is its own document data, so it cannot attach to data that another
                // editor has already created.
                return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
            }
            // openSession is true unless CEF_OPENASNEW is set. With CEF_OPENFILE alone it is true;
            // with CEF_OPENFILE|CEF_OPENASNEW it is false.
            ProjectEditorPane editorPane = new ProjectEditorPane(m_application, (grfCreateDoc & VSConstants.CEF_OPENASNEW) == 0);
            // The same object is marshalled twice, and each call yields its own counted IUnknown
            // reference for the shell to release.
            ppunkDocView = Marshal.GetIUnknownForObject(editorPane);
            ppunkDocData = Marshal.GetIUnknownForObject(editorPane);
            pbstrEditorCaption = editorPane.Caption;
            
            return VSConstants.S_OK;
        }

        #endregion
    }
}
