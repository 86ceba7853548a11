using Microsoft.Internal.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell.Interop;
using GaltaVan.Mvvm;
using GaltaVan.Services;
using System;
using System.Windows;
using System.Windows.Forms;
using DialogResult = System.Windows.Forms.DialogResult;

namespace GaltaVan.NetMemProfiler.VsIntegration
{
    /// <summary>
    /// Implementation of dialog service for VsPackages.
    /// </summary>
    /// <remarks>
    /// <para>Due to deadlock issues caused by using the WPF Dispatcher within the main VsPackage thread, this implementation tries to avoid
    /// using modal WPF windows (or entering any modal state via the Dispatcher) as VS is not happy about it.
    /// The WPF dispatcher is implemented using window messages, which however are usually processed in the main thread.
    /// This creates situations where the dispatcher needs to wait for a window message to be handled, even though the main thread
    /// is for some reason is waiting for a Dispatcher handled action to complete (this is an issue since we cannot allow
    /// the dispatcher to process window messages while waiting, otherwise all hell would break loose.). 
    /// Note that this issue could perhaps be solved by running the VsPackage on a different thread, but that would
    /// also create all sorts of other issues.</para>
    /// </remarks>
    public class VsDialogService : DialogService
    {
        private MemProfilerVsPackage package;

        /// <summary>
        /// Creates an instance of the dialog service for VsPackages.
        /// </summary>
        /// <remarks>
        /// This constructor is only to be used in windows designers.
        /// </remarks>
        public VsDialogService()
            : this(MemProfilerVsPackage.Instance, ViewLocator.Default)
        {
        }

        /// <summary>
        /// Creates an instance of the dialog service for VsPackages.
        /// </summary>
        internal VsDialogService(MemProfilerVsPackage package, IViewLocator viewLocator)
            : base(null, viewLocator)
        {
            this.package = package;
        }

        /// <summary>
        /// Minimal IWin32Window wrapper so a raw host handle can be passed as owner to Windows
        /// Forms.
        /// </summary>
        sealed class Win32Window : IWin32Window
        {
            private IntPtr hWnd;

            internal Win32Window(IntPtr hWnd)
            {
                this.hWnd = hWnd;
            }

            public IntPtr Handle
            {
                get { return this.hWnd; }
            }
        }

        public override IWin32Window TopLevelWindow
        {
            get
            {
                // A top level window already known to the base class takes precedence over the
                // host's dialog owner.
                IWin32Window result = base.TopLevelWindow;
                if (result != null)
                    return result;

                IVsUIShell uiShell = (IVsUIShell)package.GetService(typeof(SVsUIShell));
                IntPtr hWnd;
                uiShell.GetDialogOwnerHwnd(out hWnd);
                // A new wrapper is made on every access; the handle is whatever the shell reports
                // and is not checked for zero here.
                return new Win32Window(hWnd);
            }
        }

        /// <summary>
        /// Only the four listed button sets are supported; any other value throws instead of
        /// choosing a fallback.
        /// </summary>
        static OLEMSGBUTTON GetOleButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    return OLEMSGBUTTON.OLEMSGBUTTON_OK;
                case MessageBoxButton.OKCancel:
                    return OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL;
                case MessageBoxButton.YesNo:
                    return OLEMSGBUTTON.OLEMSGBUTTON_YESNO;
                case MessageBoxButton.YesNoCancel:
                    return OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL;
                default:
                    throw new InvalidOperationException("Unsupported/unknown MessageBoxButtons value.");
            }
        }
        /// <summary>
        /// Only the first three default buttons can be mapped; other values throw.
        /// </summary>
        static OLEMSGDEFBUTTON GetOleDefButton(MessageBoxDefaultButton button)
        {
            switch (button)
            {
                case MessageBoxDefaultButton.Button1:
                    return OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST;
                case MessageBoxDefaultButton.Button2:
                    return OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND;
                case MessageBoxDefaultButton.Button3:
                    return OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_THIRD;
                default:
                    throw new InvalidOperationException("Unsupported/unknown MessageBoxDefaultButton value.");
            }
        }
        /// <summary>
        /// Asterisk, Exclamation and Error share numeric values with Information, Warning and Hand,
        /// so those members map here too; any other value throws.
        /// </summary>
        static OLEMSGICON GetOleIcon(MessageBoxImage image)
        {
            switch (image)
            {
                case MessageBoxImage.Asterisk:
                    return OLEMSGICON.OLEMSGICON_INFO;
                case MessageBoxImage.Exclamation:
                    return OLEMSGICON.OLEMSGICON_WARNING;
                case MessageBoxImage.Error:
                    return OLEMSGICON.OLEMSGICON_CRITICAL;
                case MessageBoxImage.None:
                    return OLEMSGICON.OLEMSGICON_NOICON;
                case MessageBoxImage.Question:
                    return OLEMSGICON.OLEMSGICON_QUERY;
                default:
                    throw new InvalidOperationException("Unsupported/unknown MessageBoxImage value.");
            }
        }

        public override MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            // When the associated view or owner is on screen, the base WPF message box is used;
            // otherwise the host shell shows it so the box stays modal to the host window.
            FrameworkElement associatedView = this.AssociatedObject ?? this.Owner;
            if (associatedView != null && associatedView.IsVisible)
            {
                return base.ShowMessage(text, caption, buttons, icon);
            }

            IVsUIShell uiShell = (IVsUIShell)package.GetService(typeof(SVsUIShell));

            Guid nullGuid = Guid.Empty;
            int result;
            // The default button is always the first one, whatever buttons are requested.
            uiShell.ShowMessageBox(0, ref nullGuid, caption, text, null, 0, GetOleButtons(buttons),
                GetOleDefButton(System.Windows.Forms.MessageBoxDefaultButton.Button1), GetOleIcon(icon),
                0, out result);
            // The shell's integer result is cast straight to MessageBoxResult, which works only
            // while the shell's button codes match the enum's values.
            return (MessageBoxResult)result;
        }

        protected override bool? ShowDialogCore(Window window)
        {
            // This implementation will use WindowHelper.ShowModal not to enter any modal dispatcher state.

            IVsUIShell uiShell = (IVsUIShell)package.GetService(typeof(SVsUIShell));
            IntPtr hwnd;
            uiShell.GetDialogOwnerHwnd(out hwnd);

            // Centers the window on its owner, which only takes effect when an owner is set.
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Host modeless windows are disabled for the whole time the dialog is up, and the
            // finally block always re-enables them, even if showing the window throws; the two
            // calls must stay paired.
            uiShell.EnableModeless(0);
            try
            {
                bool? result;
                // WindowHelper.ShowModal runs the window against the host owner handle instead of
                // Window.ShowDialog, so no modal Dispatcher state is entered.
                int dialogResult = WindowHelper.ShowModal(window, hwnd);
                // Only OK maps to true; every other result, including closing without a choice,
                // counts as false.
                if (dialogResult == (int)System.Windows.Forms.DialogResult.OK)
                    result = true;
                else
                    result = false;

                return result;
            }
            finally
            {
                uiShell.EnableModeless(1);
            }
        }

        public override bool? ShowDialog(System.Windows.Forms.Form form)
        {
            IVsUIShell uiShell = (IVsUIShell)package.GetService(typeof(SVsUIShell));
            IntPtr hwnd;
            uiShell.GetDialogOwnerHwnd(out hwnd);

            // With no owner handle there is no parent to center on, so the form is centered on the
            // screen instead.
            if (hwnd != IntPtr.Zero)
                form.StartPosition = FormStartPosition.CenterParent;
            else
                form.StartPosition = FormStartPosition.CenterScreen;

            uiShell.EnableModeless(0);
            try
            {
                DialogResult result = form.ShowDialog(new Win32Window(hwnd));

                bool? netResult;
                // OK maps to true, Cancel to false, and any other result such as Yes, No or Abort
                // to null.
                if (result == DialogResult.OK)
                    netResult = true;
                else if (result == DialogResult.Cancel)
                    netResult = false;
                else
                    netResult = null;

                return netResult;
            }
            finally
            {
                uiShell.EnableModeless(1);
            }
        }
    }
}
