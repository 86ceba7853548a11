/*
 * Exposes a profiler presenter to the Visual Studio Properties window: Name shows the session file
 * name, and ISpecifyPropertyPages supplies the CLSIDs of the option pages. The presenter is held
 * through a weak reference, so this object does not keep it alive and every accessor must cope
 * with it having been collected. Page GUIDs are offered only for an active session and are
 * marshaled into a CoTaskMem buffer for the caller.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using System.ComponentModel;
using GaltaVan.NetMemProfiler.Presenters;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    public class ProfilerMainViewProperties : ISpecifyPropertyPages
    {
        private WeakReference m_weakView;

        public ProfilerMainViewProperties(ProfilerMainPresenter view)
        {
            if (view == null)
                throw new ArgumentNullException("view");

            m_weakView = new WeakReference(view);
        }

        [Browsable(false)]
        public ProfilerMainPresenter View
        {
            get
            {
                return (ProfilerMainPresenter)m_weakView.Target;
            }
        }

        public string Name
        {
            get
            {
                ProfilerMainPresenter view = View;
                // Returns "(none)" when the presenter has been collected or has no session.
                if (view != null && view.Session != null)
                    return view.Session.SessionFile.Name;
                else
                    return "(none)";
            }
        }

        //// This method is called to get the list of propertypages (their CLSIDs) to show
        //// for this Property View.
        void ISpecifyPropertyPages.GetPages(CAUUID[] pPages)
        {
            Guid[] pageGuids;
            ProfilerMainPresenter view = View;
            // Five pages are listed only while the session is an ActiveSession; otherwise an empty
            // array produces a CAUUID with zero elements.
            if (view != null && view.Session is GaltaVan.Profiler.ActiveSession)
            {

                pageGuids = new Guid[]
                {
                    typeof(ProfilingLevelOptionsDialogPage).GUID,
                    typeof(InstanceTrackingOptionsDialogPage).GUID,
                    
                    typeof(GeneralOptionsDialogPage).GUID,
                    typeof(LaunchOptionsDialogPage).GUID,
                    typeof(CallStackSettingsDialogPage).GUID,
                };
            }
            else
            {
                pageGuids = new Guid[0];
            }

            // Only the first slot of the caller's array is filled.
            pPages[0] = CreateCAUUIDFromGuidArray(pageGuids);
        }

        /// <summary>
        /// Copies each 16-byte Guid into one contiguous block from AllocCoTaskMem. The block is not
        /// freed here, so the caller of GetPages owns it, as usual for CAUUID. For five GUIDs, 80
        /// bytes are allocated and the writes land at offsets 0, 16, 32, 48 and 64.
        /// </summary>
        private static CAUUID CreateCAUUIDFromGuidArray(Guid[] guids)
        {
            CAUUID pages = new CAUUID();
            if (guids != null)
            {
                pages.cElems = (uint)guids.Length;
                uint elemSize = (uint)Marshal.SizeOf(typeof(Guid));
                pages.pElems = Marshal.AllocCoTaskMem((int)(guids.Length * elemSize));
                IntPtr currentIntPtr = pages.pElems;
                for (int i = 0; i < guids.Length; i++)
                {
                    Marshal.StructureToPtr(guids[i], currentIntPtr, false);
                    // The pointer is advanced through Int64 so the address is not truncated in a
                    // 64-bit process.
                    currentIntPtr = new IntPtr(currentIntPtr.ToInt64() + elemSize);
                }
            }
            return pages;
        }
    }
}
