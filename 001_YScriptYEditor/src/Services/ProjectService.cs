using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using YScript.YEditor.Models;

namespace YScript.YEditor.Services;

/// <summary>
/// Projects on disk: a folder with a project file (<see cref="ProjectFileName"/>) and/or a ypack
/// manifest (<see cref="ManifestFileName"/>), both JSON in the project root.
/// </summary>
class ProjectService : IProjectService
{
    public const string ProjectFileName = "yproj.json";

    /// <summary>The package manifest, the one ypack reads.</summary>
    public const string ManifestFileName = "ypack.json";

    private const string DefaultMainFile = "init.yes";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly ITemplateService _templateService;

    public ProjectService(ITemplateService templateService)
    {
        _templateService = templateService;
    }

    public bool IsProjectFolder(string folderPath) =>
        File.Exists(Path.Combine(folderPath, ProjectFileName)) || File.Exists(Path.Combine(folderPath, ManifestFileName));

    /// <summary>Any existing folder opens as a project; its files are read when present.</summary>
    public ProjectContext OpenProject(string folderPath)
    {
        var root = Path.GetFullPath(folderPath);
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException($"Le dossier '{root}' n'existe pas.");
        }

        return new ProjectContext(root,
            Read<YPackManifest>(Path.Combine(root, ManifestFileName)),
            Read<ProjectFile>(Path.Combine(root, ProjectFileName)));
    }

    /// <summary>
    /// Writes the project file and, when asked, a manifest whose main file is init.yes; without a
    /// manifest the project file names init.yes as the startup file. The project type's template
    /// then fills the folder.
    /// </summary>
    public ProjectContext CreateProject(string folderPath, ProjectType projectType, bool createYPackManifest)
    {
        var root = Path.GetFullPath(folderPath);
        Directory.CreateDirectory(root);
        var name = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var packageType = projectType == ProjectType.Plugin ? "plugin" : "package";

        Write(Path.Combine(root, ProjectFileName), new ProjectFile
        {
            StartupFile = createYPackManifest ? null : DefaultMainFile
        });
        if (createYPackManifest)
        {
            Write(Path.Combine(root, ManifestFileName), new YPackManifest
            {
                Name = name,
                Version = "0.1.0",
                Type = packageType,
                Main = DefaultMainFile,
                Dependencies = new Dictionary<string, string>()
            });
        }

        _templateService.ApplyProjectTemplate(projectType.ToString(), root, root, name, packageType);
        return OpenProject(root);
    }

    public void SetStartupFile(ProjectContext context, string relativePath)
    {
        context.ProjectFile ??= new ProjectFile();
        context.ProjectFile.StartupFile = relativePath.Replace('\\', '/');
        Write(Path.Combine(context.RootPath, ProjectFileName), context.ProjectFile);
    }

    /// <summary>The project file's startup file, else the manifest's main file, as a full path; null without either.</summary>
    public string? ResolveStartupFile(ProjectContext context)
    {
        var relative = context.ProjectFile?.StartupFile ?? context.YPackManifest?.Main;
        return relative is null ? null : Path.GetFullPath(Path.Combine(context.RootPath, relative));
    }

    private static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : null;

    private static void Write<T>(string path, T value) =>
        File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions));
}
