using System;
using System.Windows.Input;

using GaltaVan.UI;

namespace GaltaVan.Mvvm
{
    /// <summary>
    /// A command over an execute and a can-execute delegate, both handed this command data, with
    /// the visibility that menus show it with.
    /// </summary>
    public class NewCommandData : ICommand
    {
        private readonly Action<NewCommandData> execute;
        private readonly Func<NewCommandData, bool> canExecute;

        public NewCommandData(Action<NewCommandData> execute, Func<NewCommandData, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            UICommandManager.Register(this);
        }

        public event EventHandler CanExecuteChanged;

        public ICommand Command
        {
            get { return this; }
        }

        public object CommandParameter { get; set; }

        public bool Visible { get; set; } = true;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(this);
        }

        public void Execute(object parameter)
        {
            execute(this);
        }

        internal void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class CheckCommandData : NewCommandData
    {
        public CheckCommandData(Action<NewCommandData> execute, Func<NewCommandData, bool> canExecute)
            : base(execute, canExecute)
        {
        }

        public bool IsChecked { get; set; }
    }
}
