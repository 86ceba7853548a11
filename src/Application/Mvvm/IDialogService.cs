using System.Windows;

namespace GaltaVan.Mvvm
{
    /// <summary>
    /// Shows messages and dialogs on behalf of presenters and view models.
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Shows a message box and returns the button the user chose.
        /// </summary>
        MessageBoxResult ShowMessage(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon);

        /// <summary>
        /// Shows a Windows Forms dialog: true for OK, false for Cancel, otherwise null.
        /// </summary>
        bool? ShowDialog(System.Windows.Forms.Form form);

        /// <summary>
        /// The window that owns the dialogs, or null when none is known.
        /// </summary>
        System.Windows.Forms.IWin32Window TopLevelWindow { get; }
    }

    /// <summary>
    /// Handed to dialog services by their creators.
    /// </summary>
    public interface IViewLocator
    {
    }
}
