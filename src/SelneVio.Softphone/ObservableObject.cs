using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace SelneVio.Softphone;

/// <summary>
/// The minimum a hand-written view model needs: property-change notification.
/// Deliberately no MVVM-toolkit dependency; the window is small enough that
/// a CommunityToolkit would be more ceremony than its own UI.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets the field and raises only on an actual change. Returns whether it changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The default comparer means a reference type raises only when Equals says the value
        // differs.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // The field is assigned before raising, so a handler reading the property sees the new
        // value.
        Raise(propertyName);
        return true;
    }

    protected void Raise([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// A command that runs view-model work without letting a fault become an unobserved exception.
/// <see cref="System.Windows.Input.ICommand"/> has no completion or cancellation protocol, so
/// <see cref="Execute(object?)"/> fires and forgets; the <c>async void</c> shape is unavoidable
/// there, and intentional: every awaited callback is wrapped in <c>try</c> so a dead SIP socket
/// or a rejected task surfaces through <c>onError</c> instead of killing the application.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private readonly Action<Exception> _onError;
    private bool _executing;

    public AsyncCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute, Action<Exception> onError)
    {
        _execute = execute;
        _canExecute = canExecute;
        _onError = onError;
    }

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute, Action<Exception> onError)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute(), onError)
    {
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A running command reports itself unavailable, so a double click cannot start it twice.
    /// </summary>
    public bool CanExecute(object? parameter) => !_executing && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// Exceptions are caught inside ExecuteAsync, so nothing escapes this async void.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    /// <summary>The awaitable engine, for commands that another command composes.</summary>
    public async Task ExecuteAsync(object? parameter = null)
    {
        // Re-checked here too, since ExecuteAsync can be called directly, bypassing the binding's
        // check.
        if (!CanExecute(parameter))
        {
            return;
        }

        _executing = true;
        // Raised so the bound control disables itself as soon as work starts.
        Refresh();
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex)
        {
            // Any fault, cancellation included, goes to the handler instead of propagating.
            _onError(ex);
        }
        finally
        {
            // Reset in finally, so a failed run never leaves the command stuck disabled.
            _executing = false;
            Refresh();
        }
    }

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// The synchronous counterpart: no re-entry guard, and exceptions from execute propagate to the
/// caller.
/// </summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);

    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
