/*
 * ICommand that runs a parameterless action and ignores the command parameter. Without a
 * canExecute delegate it is always executable. CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called, so owners must call it whenever the predicate's inputs change.
 */
using System;
using System.Windows.Input;

namespace AssetCollector.ViewModels;

internal sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
        => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
        => _execute();

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
