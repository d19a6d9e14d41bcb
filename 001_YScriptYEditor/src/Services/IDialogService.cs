/*
 * Asynchronous dialogs for the application: confirmations, errors passed as exceptions, info, text
 * input and a custom FrameworkElement. DialogVisibilityChanged carries a bool with each visibility
 * change.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace YScript.YEditor.Services;

public interface IDialogService
{
    event EventHandler<bool> DialogVisibilityChanged;

    Task<bool?> ConfirmWithCancelAsync(string message, string caption);

    Task<bool> ConfirmAsync(string message, string caption);

    Task DisplayErrorAsync(Exception ex, string caption);

    Task InfoAsync(string message, string caption);

    Task<string> AskInputAsync(string title, string message);

    Task ShowCustomDialogAsync(string title, FrameworkElement content);
}
