/*
 * Wraps an action and an optional predicate as a WPF ICommand, casting the untyped command
 * parameter to T before calling either. With no predicate given, the command can always execute.
 */
using System;
using System.Windows.Input;

namespace DimIQ
{
    public class RelayCommandPay<T> : ICommand
    {
        readonly Action<T> _execute;
        readonly Func<T, bool> _canExecute;

        public RelayCommandPay(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute((T)parameter);
        }
        
        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }

        public event EventHandler CanExecuteChanged;
    }
}
