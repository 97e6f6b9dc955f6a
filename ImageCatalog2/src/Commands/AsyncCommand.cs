using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ImageCatalog_2.Commands
{
    /// <summary>
    /// ICommand over an async delegate that, by default, reports itself unavailable while running
    /// so a second click cannot start it again.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private Func<Task> _executeAsync;
        private Func<bool> _canExecute;
        private readonly bool _preventConcurrentExecution;
        private bool _isExecuting;

        /// <summary>
        /// Comando async. Il parametro opzionale disabilita l'esecuzione concorrente:
        /// il pulsante si disabilita automaticamente durante l'esecuzione.
        /// </summary>
        public AsyncCommand(
            Func<Task> executeAsync,
            Func<bool> canExecute = null,
            bool preventConcurrentExecution = true)
        {
            _executeAsync = executeAsync;
            _canExecute = canExecute;
            _preventConcurrentExecution = preventConcurrentExecution;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object param)
        {
            bool allowedByLockState = true;
            if (_preventConcurrentExecution)
            {
                allowedByLockState = !_isExecuting;
            }

            if (_canExecute == null)
            {
                return allowedByLockState;
            }

            return allowedByLockState && _canExecute();
        }

        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
        
        /// <summary>
        /// async void: an exception from the delegate is caught and written to the error output,
        /// since no caller can observe it, and the command is enabled again after any outcome.
        /// </summary>
        public async void Execute(object param)
        {
            if (_preventConcurrentExecution)
            {
                _isExecuting = true;
            }

            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }

            try
            {
                await _executeAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }

            if (_preventConcurrentExecution)
            {
                _isExecuting = false;
            }

            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
