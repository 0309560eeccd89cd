/*
 * An ICommand wrapping an async delegate; it reports itself disabled while a run is in progress
 * and ignores overlapping Execute calls.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TeldaNor.Desktop.Commands;

/// <summary>
/// Minimal async ICommand.
/// </summary>
public class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private bool _isExecuting;

    public AsyncCommand(Func<Task> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isExecuting;

    public async void Execute(object? parameter)
    {
        // A second call during a run returns at once, even from a caller that skips CanExecute.
        if (_isExecuting) return;
        try
        {
            _isExecuting = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            await _execute();
        }
        finally
        {
            // The finally block re-enables the command even when the delegate throws.
            _isExecuting = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
