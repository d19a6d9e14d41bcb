/*
 * Describes where a YPack operation runs. A project context uses the project root as both its
 * working directory and its root, while the single Global instance runs from the application
 * folder with no project root.
 */
namespace YScript.YEditor.Services.YPack;

// A null ProjectRoot is a global, outside-a-project operation.
public sealed class YPackContext
{
    private YPackContext(string workingDirectory, string? projectRoot)
    {
        WorkingDirectory = workingDirectory;
        ProjectRoot = projectRoot;
    }

    public string WorkingDirectory { get; }

    public string? ProjectRoot { get; }

    public bool IsProject => ProjectRoot != null;

    public static YPackContext ForProject(string projectRoot)
    {
        return new YPackContext(projectRoot, projectRoot);
    }

    /// <summary>
    /// Created once, with the application base directory as its working folder.
    /// </summary>
    public static YPackContext Global { get; } = new YPackContext(AppContext.BaseDirectory, null);
}
