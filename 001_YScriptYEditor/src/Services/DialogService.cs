/*
 * Shows MahApps Metro message, input and custom dialogs over the application's main window, and
 * returns early without showing anything when that window is missing or is not a MetroWindow. Once
 * a dialog is about to be shown, DialogVisibilityChanged is raised with true before it and with
 * false in a finally block, so listeners get the matching false even when the dialog throws. A
 * custom dialog stays open until its content view model raises CloseRequested.
 */
using System.Windows;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace YScript.YEditor.Services;

internal class DialogService : IDialogService
{
    /// <summary>
    /// Read anew on each access, so a main window set or replaced later is picked up; the as cast
    /// yields null for a window that is not a MetroWindow.
    /// </summary>
    private static MetroWindow Window => Application.Current.MainWindow as MetroWindow;

    public event EventHandler<bool> DialogVisibilityChanged;

    public async Task<bool?> ConfirmWithCancelAsync(string message, string caption)
    {
        // Null here means the dialog could not be shown, the same value the Cancel button yields.
        if (Window is null)
            return null;

        var settings = new MetroDialogSettings
        {
            AffirmativeButtonText = "Oui",
            NegativeButtonText = "Non",
            FirstAuxiliaryButtonText = "Annuler"
        };

        DialogVisibilityChanged?.Invoke(this, true);
        try
        {
            var result = await DialogManager.ShowMessageAsync(Window, caption, message, MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary, settings);
            // Affirmative maps to true and Negative to false; the auxiliary Cancel button or any
            // other result maps to null.
            return result switch
            {
                MessageDialogResult.Affirmative => true,
                MessageDialogResult.Negative => false,
                _ => null
            };
        }
        finally
        {
            DialogVisibilityChanged?.Invoke(this, false);
        }
    }

    public async Task<bool> ConfirmAsync(string message, string caption)
    {
        if (Window is null)
            return false;

        var settings = new MetroDialogSettings
        {
            AffirmativeButtonText = "Oui",
            NegativeButtonText = "Non"
        };

        DialogVisibilityChanged?.Invoke(this, true);
        try
        {
            return await DialogManager.ShowMessageAsync(Window, caption, message, MessageDialogStyle.AffirmativeAndNegative, settings) == MessageDialogResult.Affirmative;
        }
        finally
        {
            DialogVisibilityChanged?.Invoke(this, false);
        }
    }

    public async Task DisplayErrorAsync(Exception ex, string caption)
    {
        if (Window is null)
            return;

        DialogVisibilityChanged?.Invoke(this, true);
        try
        {
            // GetBaseException follows InnerException to the innermost exception, so a wrapper
            // such as an AggregateException shows its root message.
            await DialogManager.ShowMessageAsync(Window, caption, ex.GetBaseException().Message);
        }
        finally
        {
            DialogVisibilityChanged?.Invoke(this, false);
        }
    }

    public async Task InfoAsync(string message, string caption)
    {
        if (Window is null)
            return;

        DialogVisibilityChanged?.Invoke(this, true);
        try
        {
            await DialogManager.ShowMessageAsync(Window, caption, message);
        }
        finally
        {
            DialogVisibilityChanged?.Invoke(this, false);
        }
    }

    public async Task<string> AskInputAsync(string title, string message)
    {
        if (Window is null)
            return null;

        DialogVisibilityChanged?.Invoke(this, true);
        try
        {
            return await DialogManager.ShowInputAsync(Window, title, message);
        }
        finally
        {
            DialogVisibilityChanged?.Invoke(this, false);
        }
    }

    public async Task ShowCustomDialogAsync(string title, FrameworkElement content)
    {
        // Captured once so the same window both shows and hides the dialog.
        var window = Window;
        if (window is null)
            return;

        // Thrown before the visibility event is raised, so listeners see no unmatched true.
        if (content.DataContext is not ICustomDialogContent dialogContent)
        {
            throw new ArgumentException($"Le DataContext de '{content}' doit implémenter {nameof(ICustomDialogContent)}.", nameof(content));
        }

        var closed = new TaskCompletionSource();
        // Subscribed before the dialog is shown and removed in the finally block once it ends.
        dialogContent.CloseRequested += HandleClose;

        var dialog = new CustomDialog(window)
        {
            Title = title,
            Content = content
        };

        DialogVisibilityChanged?.Invoke(this, true);
        try
        {
            await DialogManager.ShowMetroDialogAsync(window, dialog);
            // Waits until the content raises CloseRequested; TrySetResult ignores repeated
            // requests, so a second raise does no harm.
            await closed.Task;
            await DialogManager.HideMetroDialogAsync(window, dialog);
        }
        finally
        {
            dialogContent.CloseRequested -= HandleClose;
            DialogVisibilityChanged?.Invoke(this, false);
        }

        // Handlers
        void HandleClose()
        {
            closed.TrySetResult();
        }
    }

}
