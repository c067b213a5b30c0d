using System;
using System.Windows.Input;

namespace LaunchPortal
{
    /// <summary>
    /// Class for implementing ICommand commands for MVVM model.
    /// </summary>
    public class Command : ICommand
    {
        /// <summary>
        /// Determine if command can be executed.
        /// </summary>
        protected CanExecuteDelegate canExecute;
        /// <summary>
        /// Delegate to handle application behaviors.
        /// </summary>
        protected Action<object> executeDelegate;

        public Command()
        {
        }

        public Command(CanExecuteDelegate canCommandExecute, Action<object> CommandExecute)
        {
            canExecute = canCommandExecute;
            executeDelegate = CommandExecute;
        }

        ~Command()
        {
        }

        #region getter

        /// <summary>
        /// If command can be executed.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Determine if command can be executed.
        /// </summary>
        public void CanExecuteHasChanged()
        {
            // Skips raising when nothing is subscribed; the args passed are null.
            if (CanExecuteChanged != null)
                CanExecuteChanged(this, null);
        }

        /// <summary>
        /// Relays another source's change notification, keeping its original sender and args.
        /// </summary>
        protected void canExecuteChangedCallback(object sender, EventArgs args)
        {
            if (CanExecuteChanged != null)
                CanExecuteChanged(sender, args);
        }

        public bool CanExecute(object parameter)
        {
            // Without a canExecute delegate this always returns false, so bound controls stay
            // disabled; the parameter is never passed on.
            return canExecute != null && canExecute();
        }

        #endregion getter

        /// <summary>
        /// Represent delegate handling how command should be executed.
        /// </summary>
        public void Execute(object parameter)
        {
            // A command built with the parameterless constructor has no delegate, so invoking it
            // throws NotImplementedException.
            if (executeDelegate != null)
                executeDelegate(parameter);
            else
                throw new NotImplementedException();
        }

        public delegate bool CanExecuteDelegate();
    }
}
