/*
 * Synchronous dialogs for scripts; ConfirmWithCancel returns a nullable bool, giving it a third
 * outcome that Confirm lacks.
 */
namespace YScript.YEditor.EditorScriptBinding;

public interface IEditorDialogService
{
    bool? ConfirmWithCancel(string message, string caption);

    bool Confirm(string message, string caption);

    void DisplayError(string message, string caption);

    string AskInput(string title, string message);
}
