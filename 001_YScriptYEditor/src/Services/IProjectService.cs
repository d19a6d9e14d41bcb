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
    /// Changes is including a startup file into a project.
    /// </summary>
    void SetStartupFile(ProjectContext context, string relativePath);
    /// <summary>
    /// Resolves is project startup file from project config.
    /// </summary>
    string ResolveStartupFile(ProjectContext context);
}
