using System;
using System.Windows.Input;
using Avalonia.Labs.Input;

namespace BelbeTec.Helpers;

/// <summary>
/// A command over delegates; CanExecute is asked again whenever CommandManager suggests it.
/// </summary>
public class DelegateCommandHelper : ICommand
{
    private readonly Action<object> _execute;
    private readonly Func<object, bool>? _canExecute;

    public DelegateCommandHelper(Action<object> execute) : this(execute, null)
    {
    }

    public DelegateCommandHelper(Action<object> execute, Func<object, bool>? canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Handlers subscribe to the static CommandManager.RequerySuggested, so this class never raises
    /// CanExecuteChanged itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Without a predicate the command is always executable. A null parameter is passed on as null.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter!) ?? true;

    public void Execute(object? parameter) => _execute(parameter!);
}
