/*
 * Message carrying the name of a file that is to be opened.
 */
namespace YScript.YEditor.ViewModels.Messages;

public record class OpenFileRequestMessage(string FileName);
