/*
 * Adapts the asynchronous IDialogService to the synchronous IEditorDialogService that scripts
 * call. Each call starts the async dialog, then blocks in a nested dispatcher frame until the task
 * finishes, and returns its result or rethrows its failure. DisplayError wraps the message in an
 * InvalidOperationException because the underlying method takes an exception.
 */
using System.Windows.Threading;
using YScript.YEditor.Services;

namespace YScript.YEditor.EditorScriptBinding;

/// <summary>
/// Thin wrapper around <see cref="IDialogService"/> that exposes synchronous dialog methods
/// for scripts.
/// </summary>
public class ScriptDialogService : IEditorDialogService
{
    private readonly IDialogService _dialogService;

    public ScriptDialogService(IDialogService dialogService)
    {
        _dialogService = dialogService;
    }

    /// <inheritdoc />
    public bool? ConfirmWithCancel(string message, string? caption) =>
        RunSync(() => _dialogService.ConfirmWithCancelAsync(message, caption));

    /// <inheritdoc />
    public bool Confirm(string message, string? caption) =>
        RunSync(() => _dialogService.ConfirmAsync(message, caption));

    /// <inheritdoc />
    public void DisplayError(string message, string? caption) =>
        RunSync(() => _dialogService.DisplayErrorAsync(new InvalidOperationException(message), caption));

    /// <inheritdoc />
    public string? AskInput(string title, string message) =>
        RunSync(() => _dialogService.AskInputAsync(title, message));

    // Blocks the caller while pumping the WPF dispatcher.
    private static T RunSync<T>(Func<Task<T>> startTask)
    {
        // A task that has already completed skips the nested frame. Otherwise a continuation on
        // the current synchronization context ends the frame, while PushFrame keeps processing UI
        // messages so the dialog stays responsive. The caller must be on a thread with a
        // synchronization context, or FromCurrentSynchronizationContext throws.
        var task = startTask();
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            task.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
            Dispatcher.PushFrame(frame);
        }
        // GetResult rethrows the task's own exception rather than an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    private static void RunSync(Func<Task> startTask)
    {
        var task = startTask();
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            task.ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
            Dispatcher.PushFrame(frame);
        }
        task.GetAwaiter().GetResult();
    }
}
