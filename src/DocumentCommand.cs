using System;
using System.Windows.Input;

namespace JalreBex
{
    /// <summary>
    /// DocumentCommand provides an ICommand implementation and 
    /// a mechanism for event-handlers to request CanExecute
    /// be reevaluated.
    /// </summary>
    internal class DocumentCommand : ICommand
    {
        /// <summary>
        /// Create a new command
        /// </summary>
        /// <param name="canExecute">Predicate used to determine when the command can execute.</param>
        /// <param name="execute">Method that performs the command's action</param>
        public DocumentCommand(Predicate<object> canExecute, Action<object> execute)
        {
            _CanExecute = canExecute;
            _Execute = execute;
        }


        /// <summary>
        /// Raises CanExecuteChanged event.
        /// </summary>
        public void UpdateCommand()
        {
            if (null != CanExecuteChanged)
            {
                CanExecuteChanged(this, new EventArgs());
            }
        }


        /// <summary>
        /// Both delegates are called without a null check, so the constructor needs non-null
        /// arguments.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _CanExecute(parameter);
        }

        /// <summary>
        /// Raised only from UpdateCommand. The owner must call that whenever state read by the
        /// predicate changes.
        /// </summary>
        public event System.EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _Execute(parameter);
        }

        readonly Predicate<object> _CanExecute;
        readonly Action<object> _Execute;
    }
}
