/*
 * Two ICommand implementations for binding controls to view-model actions: one runs a synchronous
 * action, the other awaits a task and reports itself disabled while that task runs. Both check
 * CanExecute again inside Execute, so a call that arrives while the command is disabled does
 * nothing.
 */
using System.Windows.Input;

namespace StrahlenklinikClient.ViewModels;

/// <summary>A command that runs an action; <see cref="RaiseCanExecuteChanged"/> re-queries its state.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command that runs an asynchronous action and cannot run again until it has finished.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    /// <summary>
    /// True for the duration of one run. CanExecute reads it, so a second click during the task is
    /// ignored.
    /// </summary>
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter) => await ExecuteAsync();

    /// <summary>Runs the action unless it is running already or cannot execute.</summary>
    private async Task ExecuteAsync()
    {
        if (!CanExecute(null)) return;
        _isRunning = true;
        // Raised at the start and end of a run so bound controls disable and then re-enable.
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            // Reset in finally, even when the action throws, so the command cannot stay disabled.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
