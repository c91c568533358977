/*
 * Adapts delegates to ICommand for WPF bindings. Execute calls the stored action, and CanExecute
 * returns true when no predicate was given, otherwise the predicate's result. Change notification
 * is delegated to CommandManager.
 */
using System;
using System.Windows.Input;

namespace CyviRio.Codes
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Wraps parameterless delegates so they ignore the command parameter; a null canExecute
        /// stays null, meaning the command is always executable.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(o => execute(), canExecute != null ? new Func<object, bool>(o => canExecute()) : null)
        {
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// Asks CommandManager to requery every command hooked to RequerySuggested, not only this
        /// one.
        /// </summary>
        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
