using YScript.YEditor.Models;

namespace YScript.YEditor.Services;

public interface IProjectService
{
    bool IsProjectFolder(string folderPath);

    ProjectContext OpenProject(string folderPath);

    /// <summary>
    /// projectType picks Package or Plugin, and createYPackManifest decides whether a package
    /// manifest is created as well.
    /// </summary>
    ProjectContext CreateProject(string folderPath, ProjectType projectType, bool createYPackManifest);
    /// <summary>
    /// Sets the project's startup file, given relative to the project root.
    /// </summary>
    void SetStartupFile(ProjectContext context, string relativePath);
    /// <summary>
    /// The full path of the project's startup file, read from the project's files.
    /// </summary>
    string ResolveStartupFile(ProjectContext context);
}
