using System;
using System.Windows.Input;

namespace SoltaLor.Helpers
{
    /// <summary>
    /// ICommand that runs the given action. The view models never raise CanExecuteChanged
    /// themselves, so it is tied to CommandManager.RequerySuggested and WPF asks canExecute again
    /// after each input.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        /// <summary>
        /// Without canExecute the command can always run.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            _execute = _ => execute();
            _canExecute = canExecute;
        }

        /// <summary>
        /// The action receives the CommandParameter of the control.
        /// </summary>
        public RelayCommand(Action<object> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
