/*
 * An ICommand that forwards to delegates. It is built either with parameterless delegates or with
 * delegates that take the command parameter, and only one pair is set. A missing predicate means
 * the command can always run.
 */
using System;
using System.Windows.Input;

namespace VideoOS.ACMServer.Wizard.WizardControl
{
    internal class RelayCommand : ICommand
    {
        #region Fields

        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private readonly Action<object> _executeWithParameter;
        private readonly Predicate<object> _canExecuteWithParameter;

        #endregion

        #region Constructors

        public RelayCommand(Action execute)
            : this(execute, null)
        {
        }

        /// <summary>
        /// A null execute throws at once; canExecute may be null.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Same as above, for commands that use the command parameter.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _executeWithParameter = execute;
            _canExecuteWithParameter = canExecute;
        }
        #endregion

        #region ICommand Members

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // The parameter predicate takes priority; with neither predicate set, the result is
            // true.
            if (_canExecuteWithParameter != null)
                return _canExecuteWithParameter(parameter);
            return _canExecute == null || _canExecute();
        }

        public event EventHandler CanExecuteChanged
        {
            add
            {
                // Only commands with a predicate hook into CommandManager.RequerySuggested, so WPF
                // re-queries CanExecute on UI changes; without one, CanExecute is constant and
                // needs no requery.
                if (_canExecute != null || _canExecuteWithParameter != null)
                    CommandManager.RequerySuggested += value;
            }
            remove
            {
                if (_canExecute != null || _canExecuteWithParameter != null)
                    CommandManager.RequerySuggested -= value;
            }
        }

        public void Execute(object parameter)
        {
            // Exactly one execute delegate is set, chosen by the constructor, so the other branch
            // never sees a null delegate.
            if (_executeWithParameter != null)
                _executeWithParameter(parameter);
            else
                _execute();
        }

        #endregion
    }
}
