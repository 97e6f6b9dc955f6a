using System;
using System.Windows.Input;

namespace ImageCatalog_2.Commands
{
    /// <summary>
    /// ICommand over a synchronous delegate that takes the command parameter; always available.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;

        public RelayCommand(Action<object?> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object param) => true;

        public void Execute(object param) => _execute(param);
    }
}
