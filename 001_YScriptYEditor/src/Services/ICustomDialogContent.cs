using System;

namespace YScript.YEditor.Services;

/// <summary>
/// Implemented by dialog content ViewModels so they can close their own dialog.
/// </summary>
public interface ICustomDialogContent
{
    /// <summary>
    /// The event is nullable, so raise it with ?.Invoke in case no dialog has subscribed.
    /// </summary>
    event Action? CloseRequested;
}
