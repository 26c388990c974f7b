/*
 * Runs a synchronous action as an ICommand, gated by an optional predicate that is evaluated on
 * every CanExecute call.
 */
using System.Windows.Input;

namespace Graft.Gui.Mvvm;

/// <summary>
/// Synchronous counterpart of <see cref="AsyncRelayCommand" />: call
/// <see cref="RaiseCanExecuteChanged"/> when a <c>CanExecute</c> input changes.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);

        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// Execute does not consult CanExecute, and the parameter is ignored here as well.
    /// </summary>
    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
