/*
 * Message requesting the package manager for one project, identified by name and root folder.
 */
namespace YScript.YEditor.ViewModels.Messages;

public record class OpenPackageManagerRequestMessage(string ProjectName, string ProjectRoot);
