using System.Windows.Input;

namespace Graft.Gui.Mvvm;

/// <summary>
/// <para>Asynchronous command with built-in protection against reentrancy (while the task is running, re-execution
/// is disabled).</para>
///
/// <para><c>CanExecute</c> inputs are not tracked by the command. Call <see cref="RaiseCanExecuteChanged"/> from the
/// view model when any <c>CanExecute</c> input changes.</para>
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);

        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Set only by ExecuteAsync, so two overlapping runs of the same command cannot start.
    /// </summary>
    public bool IsRunning { get; private set; }

    public bool CanExecute(object? parameter) => !IsRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// An async void body has no caller to receive its exception; a failure in _execute surfaces
    /// through the dispatcher's unhandled-exception event instead.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync();

    public async Task ExecuteAsync()
    {
        // This check runs again here because ExecuteAsync can be called directly and not only
        // through a bound control.
        if (!CanExecute(null))
        {
            return;
        }

        IsRunning = true;

        // The flag is set before the notification, so a handler that asks CanExecute
        // right away already sees the command as running.
        RaiseCanExecuteChanged();

        try
        {
            await _execute();
        }
        finally
        {
            // Cleared in finally so a faulted or cancelled run never leaves the command disabled
            // for good.
            IsRunning = false;

            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
