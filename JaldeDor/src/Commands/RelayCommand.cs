using System.Windows.Input;

namespace JaldeDor.Commands
{
    /// <summary>
    /// A command whose execution and availability are delegates taking the command parameter.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action<object> execute, Predicate<object>? canExecute = null) : base(execute, canExecute)
        {
        }
    }

    /// <summary>
    /// A command with a typed parameter; a parameter of another type counts as default(T).
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T>? _canExecute;

        public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T t ? t : default!) ?? true;

        public void Execute(object? parameter) => _execute(parameter is T t ? t : default!);
    }

    /// <summary>
    /// A command bound to a selection-changed event; its parameter is the event's arguments.
    /// </summary>
    public class RelayChangeSelectionCommand<T> : RelayCommand<T>
    {
        public RelayChangeSelectionCommand(Action<T> execute, Predicate<T>? canExecute) : base(execute, canExecute)
        {
        }
    }
}
