using System;
using System.Windows;
using System.Windows.Interop;
using GaltaVan.Mvvm;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace GaltaVan.Services
{
    /// <summary>
    /// Shows messages and dialogs owned by the window of the associated view.
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Creates a dialog service for the owner (may be null); the view locator is not used.
        /// </summary>
        public DialogService(FrameworkElement owner, IViewLocator viewLocator)
        {
            Owner = owner;
        }

        /// <summary>
        /// The element given at construction.
        /// </summary>
        public FrameworkElement Owner { get; }

        /// <summary>
        /// The view this service currently works for; takes precedence over Owner.
        /// </summary>
        public FrameworkElement AssociatedObject { get; set; }

        /// <summary>
        /// The window of AssociatedObject or Owner, or null when neither is in a window.
        /// </summary>
        public virtual IWin32Window TopLevelWindow
        {
            get
            {
                Window window = GetOwnerWindow();
                if (window == null)
                    return null;
                IntPtr hWnd = new WindowInteropHelper(window).Handle;
                return hWnd == IntPtr.Zero ? null : new Win32Window(hWnd);
            }
        }

        /// <summary>
        /// Shows a WPF message box, owned by the owner's window when there is one.
        /// </summary>
        public virtual MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon)
        {
            Window window = GetOwnerWindow();
            if (window != null)
                return MessageBox.Show(window, text, caption, buttons, icon);
            return MessageBox.Show(text, caption, buttons, icon);
        }

        /// <summary>
        /// Shows the window modally.
        /// </summary>
        protected virtual bool? ShowDialogCore(Window window)
        {
            return window.ShowDialog();
        }

        /// <summary>
        /// Shows the form modally: true for OK, false for Cancel, otherwise null.
        /// </summary>
        public virtual bool? ShowDialog(System.Windows.Forms.Form form)
        {
            System.Windows.Forms.DialogResult result = form.ShowDialog(TopLevelWindow);
            if (result == System.Windows.Forms.DialogResult.OK)
                return true;
            if (result == System.Windows.Forms.DialogResult.Cancel)
                return false;
            return null;
        }

        private Window GetOwnerWindow()
        {
            FrameworkElement element = AssociatedObject ?? Owner;
            return element == null ? null : Window.GetWindow(element);
        }

        /// <summary>
        /// Wraps a window handle for Windows Forms.
        /// </summary>
        private sealed class Win32Window : IWin32Window
        {
            public Win32Window(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }

    /// <summary>
    /// The view locator that dialog services are created with.
    /// </summary>
    public class ViewLocator : IViewLocator
    {
        /// <summary>
        /// The shared locator.
        /// </summary>
        public static IViewLocator Default { get; } = new ViewLocator();
    }
}
