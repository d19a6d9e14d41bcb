/*
 * Chooses whether the package manager works on global packages or on a project's.
 */
namespace YScript.YEditor.ViewModels.Documents;

public enum PackageManagerScope
{
    Global,
    Project
}
