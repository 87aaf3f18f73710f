using System.Windows.Input;

namespace DralaLio.UI.Commands;

/// <summary>
/// An <see cref="ICommand"/> that runs a delegate, optionally guarded by a can-execute delegate.
/// WPF re-queries CanExecute through <see cref="CommandManager.RequerySuggested"/>, which
/// <see cref="CommandManager.InvalidateRequerySuggested"/> raises.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
