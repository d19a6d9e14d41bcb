/*
 * Edit commands that mirror IDocument's Cut, Copy, Paste, Delete and SelectAll.
 */
namespace YScript.YEditor.ViewModels.Documents;

public enum EditAction
{
    Cut,
    Copy,
    Paste,
    Delete,
    SelectAll
}
