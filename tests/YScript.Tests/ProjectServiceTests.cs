/*
 * Tests ProjectService on real folders. Creating a project applies a project template through
 * ITemplateService, writes a project file, and can also write a YPack manifest; OpenProject reads
 * both back. ResolveStartupFile picks a startup script in this order: the file set in the project
 * file, then the manifest's main, then init.yes when there is no manifest. It returns null for a
 * plain folder. TemplateRecorder renders nothing and records each project template call.
 */
using YScript.YEditor.Models;
using YScript.YEditor.Services;

namespace YScript.Tests;

/// <summary>The editor's projects on disk.</summary>
public class ProjectServiceTests : IDisposable
{
	private readonly YesRunner _files = new();

	public void Dispose() => _files.Dispose();

	/// <summary>Records the project templates applied, and renders no file template.</summary>
	private sealed class TemplateRecorder : ITemplateService
	{
		public List<string> Applied { get; } = [];
		public string RenderFileTemplate(string fileTypeName, string path, string name) => string.Empty;
		/// <summary>
		/// Each call is stored as type:name:type, so the test can check that a plugin project
		/// passes "plugin" as the type.
		/// </summary>
		public void ApplyProjectTemplate(string projectTypeName, string targetFolder, string path, string name, string? type = null) =>
			Applied.Add($"{projectTypeName}:{name}:{type}");
	}

	[Fact]
	public void CreatedPluginProjectReopensWithItsManifestAndStartupFile()
	{
		var templates = new TemplateRecorder();
		var service = new ProjectService(templates);
		var folder = Path.Combine(_files.Folder, "myplugin");

		// The folder name myplugin becomes both the project name and the manifest name. The
		// manifest gets type "plugin" and main init.yes.
		var created = service.CreateProject(folder, ProjectType.Plugin, createYPackManifest: true);
		var reopened = service.OpenProject(folder);

		Assert.Equal(["Plugin:myplugin:plugin"], templates.Applied);
		Assert.True(service.IsProjectFolder(folder));
		Assert.Equal("yproj-v1", reopened.ProjectFile!.Schema);
		Assert.Equal(("myplugin", "plugin", "init.yes"), (reopened.YPackManifest!.Name, reopened.YPackManifest.Type, reopened.YPackManifest.Main));
		Assert.Equal(Path.Combine(folder, "init.yes"), service.ResolveStartupFile(created));
	}

	[Fact]
	public void StartupFileSetInTheProjectWinsOverTheManifest()
	{
		var service = new ProjectService(new TemplateRecorder());
		var folder = Path.Combine(_files.Folder, "pkg");
		var context = service.CreateProject(folder, ProjectType.Package, createYPackManifest: true);

		// The path given with the system separator is stored as src/main.yes and resolved back
		// against the project folder, taking precedence over the manifest's main.
		service.SetStartupFile(context, Path.Combine("src", "main.yes"));
		var reopened = service.OpenProject(folder);

		Assert.Equal("src/main.yes", reopened.ProjectFile!.StartupFile);
		Assert.Equal(Path.Combine(folder, "src", "main.yes"), service.ResolveStartupFile(reopened));
	}

	[Fact]
	public void ProjectWithoutManifestStartsFromInitAndPlainFolderHasNoStartupFile()
	{
		var service = new ProjectService(new TemplateRecorder());
		var project = service.CreateProject(Path.Combine(_files.Folder, "bare"), ProjectType.Package, createYPackManifest: false);
		// A folder without a project file still opens, but it is not a project folder and has no
		// startup file. A folder that does not exist throws DirectoryNotFoundException instead.
		Directory.CreateDirectory(Path.Combine(_files.Folder, "plain"));

		var plain = service.OpenProject(Path.Combine(_files.Folder, "plain"));

		Assert.Null(project.YPackManifest);
		Assert.Equal(Path.Combine(_files.Folder, "bare", "init.yes"), service.ResolveStartupFile(project));
		Assert.False(service.IsProjectFolder(Path.Combine(_files.Folder, "plain")));
		Assert.Null(service.ResolveStartupFile(plain));
		Assert.Throws<DirectoryNotFoundException>(() => service.OpenProject(Path.Combine(_files.Folder, "absent")));
	}
}
