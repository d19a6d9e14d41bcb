/*
 * Tests the plugin service end to end against temporary folders. The first test zips a manifest
 * and init.yes into a folder source, installs the package into the plugins folder, and loads it,
 * which runs init.yes with the editor as its argument. Unloading calls the unload function the
 * script returned, and uninstalling removes the package from the available list. RecordingEditor
 * records each NewFile call so the test can see what the script did. The second test writes a
 * failing plugin straight into ypack_modules and checks that loading throws with the plugin name
 * and script position in the message.
 */
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using YScript.Dotnet;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;
using YScript.YEditor.ViewModels;

namespace YScript.Tests;

/// <summary>Plugins installed from a folder source, loaded into the editor's engine, and removed.</summary>
public class PluginServiceTests : IDisposable
{
	/// <summary>
	/// Only the runner's temporary folder and its Write helper are used here; Dispose deletes the
	/// folder.
	/// </summary>
	private readonly YesRunner _files = new();

	public void Dispose() => _files.Dispose();

	/// <summary>The editor as scripts see it; what is not in IEditor stays hidden from them.</summary>
	[MetaAsType(typeof(IEditor))]
	private sealed class RecordingEditor : IEditor
	{
		public List<string> NewFiles { get; } = [];
		public string NotForScripts => "hidden";
		public IList<IDocument> Documents => [];
		/// <summary>
		/// Documents is always empty, so both lookups throw instead of returning.
		/// </summary>
		public IDocument Document(int idx) => throw new ArgumentOutOfRangeException(nameof(idx));
		public IDocument Document(string name) => throw new ArgumentException(name);
		public IDocument? CurrentDocument => null;
		public IProject? CurrentProject => null;
		public IEditorDialogService DialogService => null!;
		public IPluginService Plugins => null!;
		public void NewFile(string fileType) => NewFiles.Add(fileType);
		public void NewTextFile() => NewFiles.Add("Text");
		public void OpenFile() { }
		public void OpenFile(string fileName) { }
		public void Quit() { }
	}

	[Fact]
	public async Task PluginInstalledLoadedWithTheEditorThenUninstalled()
	{
		var source = Path.Combine(_files.Folder, "source");
		Directory.CreateDirectory(source);
		using (var zip = ZipFile.Open(Path.Combine(source, "hello-1.0.0.zip"), ZipArchiveMode.Create))
		{
			using (var manifest = new StreamWriter(zip.CreateEntry("ypack.json").Open()))
				manifest.Write("""{ "name": "hello", "version": "1.0.0", "type": "plugin", "main": "init.yes", "title": "Hello" }""");
			using var main = new StreamWriter(zip.CreateEntry("init.yes").Open());
			// The script takes the editor from ..., adds "YScript" to NewFiles, and prints the
			// hidden member. It then returns a table whose unload function adds "Text", so the two
			// lists asserted below show which step ran.
			main.Write("""
				local editor = ...
				editor:NewFile("YScript")
				print("hidden:", editor.NotForScripts)
				return { unload = function() editor:NewTextFile() end }
				""");
		}
		var editor = new RecordingEditor();
		var services = new ServiceCollection()
			.AddSingleton<IUserService>(new TestUserService { PluginsFolder = Path.Combine(_files.Folder, "plugins") })
			.AddSingleton<IYScriptService, YScriptService>()
			.AddSingleton<IYPackService, YPackService>()
			.AddSingleton<IPluginService, PluginService>()
			.AddSingleton<ScriptEngineConsoleViewModel>()
			.AddSingleton<IEditor>(editor)
			.BuildServiceProvider();
		var plugins = services.GetRequiredService<IPluginService>();

		// Installs hello 1.0.0 from the folder source into PluginsFolder; LoadPlugins then runs
		// its init.yes.
		await plugins.InstallPluginAsync("hello", "1.0.0", source);
		var available = Assert.Single(plugins.GetAvailablePlugins());
		plugins.LoadPlugins();

		Assert.Equal(("hello", "Hello", PluginType.YScript), (available.Name, available.Title, available.Type));
		Assert.Equal(["YScript"], editor.NewFiles);
		Assert.True(Assert.Single(plugins.ActivePlugins).IsLoaded);
		// The plugin's print output lands in the console view model's output, with its arguments
		// separated by a tab.
		Assert.Contains("hidden:\tnil", services.GetRequiredService<ScriptEngineConsoleViewModel>().Output);

		plugins.UnloadPlugins();
		plugins.UninstallPlugin("hello");

		// Unloading ran the returned unload function, which appended "Text" after the "YScript"
		// added at load.
		Assert.Equal(["YScript", "Text"], editor.NewFiles);
		Assert.Empty(plugins.ActivePlugins);
		Assert.Empty(plugins.GetAvailablePlugins());
		// A second uninstall of a name no longer installed throws.
		Assert.Throws<InvalidOperationException>(() => plugins.UninstallPlugin("hello"));
	}

	[Fact]
	public void FailingPluginIsReportedAndNotActive()
	{
		var folder = Path.Combine(_files.Folder, "plugins");
		_files.Write("plugins/ypack_modules/broken/ypack.json", """{ "name": "broken", "version": "1.0.0", "type": "plugin" }""");
		_files.Write("plugins/ypack_modules/broken/init.yes", "error('boom')");
		var services = new ServiceCollection()
			.AddSingleton<IUserService>(new TestUserService { PluginsFolder = folder })
			.AddSingleton<IYScriptService, YScriptService>()
			.AddSingleton<IYPackService, YPackService>()
			.AddSingleton<IPluginService, PluginService>()
			.AddSingleton<ScriptEngineConsoleViewModel>()
			.AddSingleton<IEditor>(new RecordingEditor())
			.BuildServiceProvider();
		var plugins = services.GetRequiredService<IPluginService>();

		// LoadPlugins throws InvalidOperationException. Its message holds the plugin name and the
		// script error with chunk and line, and the failed plugin is left out of ActivePlugins.
		var error = Assert.Throws<InvalidOperationException>(plugins.LoadPlugins);

		Assert.Contains("broken : ", error.Message);
		Assert.Contains("init.yes:1: boom", error.Message);
		Assert.Empty(plugins.ActivePlugins);
	}
}
