/*
 * Adapts delegates to WPF's ICommand. The generic form passes the command parameter cast to T, and
 * the plain form ignores the parameter. Both always report that they can execute and forward
 * CanExecuteChanged to CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace Compiler
{
    public class RelayCommand<T> : ICommand
    {
        private Action<T> _execute;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A parameter of another type throws InvalidCastException, and a null parameter throws
            // when T is a value type.
            _execute((T)parameter);
        }
    }

    public class RelayCommand : ICommand
    {
        private Action _execute;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
