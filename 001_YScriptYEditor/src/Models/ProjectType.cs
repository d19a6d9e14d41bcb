namespace YScript.YEditor.Models;

/// <summary>
/// Passed to IProjectService.CreateProject to pick the kind of project.
/// </summary>
public enum ProjectType
{
    Package,
    Plugin
}

/// <summary>
/// What to run: the active file, or the project's startup file.
/// </summary>
public enum RunTarget
{
    ActiveFile,
    Project
}
