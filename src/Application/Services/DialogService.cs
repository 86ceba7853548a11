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
        private readonly IViewLocator viewLocator;

        /// <summary>
        /// Creates a dialog service for the owner (may be null) that finds dialog views through
        /// the view locator.
        /// </summary>
        public DialogService(FrameworkElement owner, IViewLocator viewLocator)
        {
            Owner = owner;
            this.viewLocator = viewLocator;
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
        /// Shows the view model's view in a modal window whose DataContext is the view model.
        /// </summary>
        public bool? ShowDialog(object viewModel)
        {
            Window window = new Window
            {
                Content = viewLocator.LocateView(viewModel),
                DataContext = viewModel,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false
            };
            Window owner = GetOwnerWindow();
            if (owner != null)
                window.Owner = owner;
            return ShowDialogCore(window);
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
    /// Finds views by name: the view for FooViewModel is GaltaVan.NetMemProfiler.Views.FooView.
    /// </summary>
    public class ViewLocator : IViewLocator
    {
        /// <summary>
        /// The shared locator.
        /// </summary>
        public static IViewLocator Default { get; } = new ViewLocator();

        /// <summary>
        /// Creates the view named after the view model's type, looked up in this assembly and
        /// then in the view model's.
        /// </summary>
        public FrameworkElement LocateView(object viewModel)
        {
            if (viewModel == null)
                throw new ArgumentNullException(nameof(viewModel));

            string name = viewModel.GetType().Name;
            if (name.EndsWith("ViewModel", StringComparison.Ordinal))
                name = name.Substring(0, name.Length - "Model".Length);
            string typeName = "GaltaVan.NetMemProfiler.Views." + name;

            Type viewType = typeof(ViewLocator).Assembly.GetType(typeName)
                ?? viewModel.GetType().Assembly.GetType(typeName);
            if (viewType == null)
                throw new InvalidOperationException("No view " + typeName + " for " + viewModel.GetType().FullName + ".");
            return (FrameworkElement)Activator.CreateInstance(viewType);
        }
    }
}
