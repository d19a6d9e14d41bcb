/*
 * Exercises YPackService against a temporary project whose source list holds a local folder and,
 * in one test, an unreachable URL. PublishAsync writes a package folder with a manifest, init.yes
 * and README, packs it to a zip, and publishes the zip into the folder source. The tests then
 * search, install, list, inspect, read docs, update, uninstall and ensure dependencies, all
 * through the same YPackContext. Calls return a result with Success, Value and Error, and the
 * failure test reads errors as messages. The last test runs the built yes in a project to use an
 * installed package both as a command and as a library.
 */
using YScript.YEditor.Services.YPack;
using YScript.YEditor.ViewModels.Documents;

namespace YScript.Tests;

/// <summary>The editor's YPack service on the ypack module, with a folder as package source.</summary>
public class YPackServiceTests : IDisposable
{
	private readonly YesRunner _files = new();
	/// <summary>
	/// xUnit creates a new class instance for each test, so every test gets a fresh folder and
	/// service.
	/// </summary>
	private readonly YPackService _service = new();

	public void Dispose() => _files.Dispose();

	private string Source => Path.Combine(_files.Folder, "source");

	/// <summary>Packs a package folder and publishes the archive into the folder source.</summary>
	private async Task PublishAsync(YPackContext context, string name, string version, string type = "package")
	{
		var folder = Path.Combine(_files.Folder, "work", name);
		// With $$, only double braces interpolate, so the JSON braces stay literal. Search checks
		// the description later as "Paquet hello".
		_files.Write($"work/{name}/ypack.json", $$"""{ "name": "{{name}}", "version": "{{version}}", "type": "{{type}}", "main": "init.yes", "description": "Paquet {{name}}" }""");
		_files.Write($"work/{name}/init.yes", $"return {{ version = '{version}' }}");
		// This README is what GetDocAsync and GetPluginDocAsync return, for example "# hello
		// 1.0.0".
		_files.Write($"work/{name}/README.md", $"# {name} {version}");
		var zip = Path.Combine(_files.Folder, "work", $"{name}.zip");

		var packed = await _service.PackAsync(folder, zip, context);
		var published = await _service.PublishAsync(zip, context);

		Assert.True(packed.Success, packed.Error);
		Assert.Equal(zip, packed.Value);
		Assert.True(published.Success, published.Error);
	}

	private async Task<YPackContext> ProjectWithSourcesAsync(params string[] extra)
	{
		var project = Path.Combine(_files.Folder, "project");
		Directory.CreateDirectory(project);
		Directory.CreateDirectory(Source);
		var context = YPackContext.ForProject(project);
		// The folder source comes first with no second argument, and each extra URL gets one;
		// GetSourcesAsync returns them in this same order.
		var set = await _service.SetSourcesAsync([new YPackSourceEntry(Source), .. extra.Select(u => new YPackSourceEntry(u, "secret"))], context);
		Assert.True(set.Success, set.Error);
		return context;
	}

	[Fact]
	public async Task PublishSearchInstallUpdateAndUninstall()
	{
		// The URL source cannot be reached, so search reports an error for it next to the folder's
		// results.
		var context = await ProjectWithSourcesAsync("https://packages.invalid/");
		await PublishAsync(context, "hello", "1.0.0");
		await PublishAsync(context, "tools", "2.0.0", "plugin");

		var sources = await _service.GetSourcesAsync(context);
		Assert.Equal([new YPackSourceEntry(Source), new YPackSourceEntry("https://packages.invalid/", "secret")], sources.Value);

		// "hell" finds hello by part of its name. tools is a plugin, so it shows up through
		// SearchPluginsAsync, even with an empty query.
		var search = await _service.SearchAsync("hell", context);
		var found = Assert.Single(search.Value.Packages);
		Assert.Equal(("hello", "1.0.0", "Paquet hello", Source), (found.Name, found.Version, found.Description, found.Source));
		Assert.Equal("https://packages.invalid/", Assert.Single(search.Value.Errors).Source);
		var plugins = await _service.SearchPluginsAsync("", context);
		Assert.Equal("tools", Assert.Single(plugins.Value.Packages).Name);

		var installed = await _service.InstallAsync("hello", null, YPackInstallLevel.Current, context);
		Assert.True(installed.Success, installed.Error);
		// The Current level installs under the project's ypack_modules folder, one folder per
		// package.
		Assert.Equal(Path.Combine(_files.Folder, "project", "ypack_modules", "hello"), installed.Value.InstallDir);
		var list = await _service.ListInstalledAsync(context, YPackInstallLevel.Current);
		Assert.Equal(new YPackInstalledPackage("hello", "1.0.0", Source, YPackInstallLevel.Current), Assert.Single(list.Value!));
		var info = await _service.GetInfoAsync("hello", context);
		Assert.Equal(YPackInstallLevel.Current, info.Value!.Level);
		Assert.Equal("# hello 1.0.0", (await _service.GetDocAsync("hello", context)).Value);
		Assert.Equal("# tools 2.0.0", (await _service.GetPluginDocAsync("tools", context)).Value);
		// Headings get an id taken from their text. Raw HTML is escaped rather than passed
		// through, so the script tag appears as text and no <b> element survives.
		var page = MarkdownHtmlRenderer.RenderPage("# hello\n\n<script>alert(1)</script>\n\nSee <b>this</b>.");
		Assert.Contains("<h1 id=\"hello\">hello</h1>", page);
		Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", page);
		Assert.DoesNotContain("<b>", page);

		await PublishAsync(context, "hello", "1.1.0");
		// Installing 1.1.0 over 1.0.0 reports both the new version and the old one.
		var updated = await _service.UpdateAsync("hello", YPackInstallLevel.Current, context);
		Assert.Equal(("1.1.0", "1.0.0"), (updated.Value.NewPackage.Version, updated.Value.OldVersion));

		var removed = await _service.UninstallAsync("hello", YPackInstallLevel.Current, context);
		Assert.True(removed.Value);
		Assert.Empty((await _service.ListInstalledAsync(context, YPackInstallLevel.Current)).Value!);
	}

	[Fact]
	public async Task InstallsAndRemovesAtTheUserAndGlobalLevels()
	{
		var context = await ProjectWithSourcesAsync();
		// The random suffix makes the name differ on each run, and each level is installed then
		// uninstalled so nothing stays behind.
		var name = "lvl" + Guid.NewGuid().ToString("N")[..8];
		await PublishAsync(context, name, "1.0.0");

		foreach (var level in new[] { YPackInstallLevel.User, YPackInstallLevel.Global })
		{
			// The range ^1.0 accepts the published 1.0.0.
			var installed = await _service.InstallAsync(name, "^1.0", level, context);
			var info = await _service.GetInfoAsync(name, context, level);
			var removed = await _service.UninstallAsync(name, level, context);

			Assert.True(installed.Success, installed.Error);
			Assert.Equal(level, info.Value!.Level);
			Assert.True(removed.Success, removed.Error);
		}
	}

	[Fact]
	public async Task EnsureInstallsTheProjectDependencies()
	{
		var context = await ProjectWithSourcesAsync();
		await PublishAsync(context, "hello", "1.2.0");
		_files.Write("project/ypack.json", """{ "name": "app", "version": "0.1.0", "dependencies": { "hello": "^1.0" } }""");

		var first = await _service.EnsureAsync(context);
		var second = await _service.EnsureAsync(context);

		Assert.Equal(["hello@1.2.0"], first.Value);
		Assert.Empty(second.Value!);
	}

	[Fact]
	public async Task FailuresComeBackAsMessages()
	{
		var context = await ProjectWithSourcesAsync();

		var unknown = await _service.InstallAsync("nothere", null, YPackInstallLevel.Current, context);
		var wrongVersion = await _service.InstallAsync("nothere", "2.0.0", YPackInstallLevel.Current, context);
		var notInstalled = await _service.UninstallAsync("nothere", YPackInstallLevel.Current, context);
		var noManifest = await _service.PackAsync(_files.Folder, Path.Combine(_files.Folder, "x.zip"), context);
		var noEnsure = await _service.EnsureAsync(context);

		// Without a version the message names only the package; with one, the version is appended
		// after the name.
		Assert.Equal("paquet introuvable : 'nothere'.", unknown.Error);
		Assert.Equal("paquet introuvable : 'nothere' 2.0.0.", wrongVersion.Error);
		Assert.Equal("le paquet 'nothere' n'est pas installé.", notInstalled.Error);
		// Packing a folder with no ypack.json fails, and so does Ensure in a project that has no
		// ypack.json.
		Assert.False(noManifest.Success);
		Assert.False(noEnsure.Success);
	}

	[Fact]
	public async Task InstalledPackageIsRequiredAndRunByYes()
	{
		using var yes = new YesRunner();
		// The project is the runner's own folder, which is yes's working directory, so yes sees
		// the ypack_modules that InstallAsync fills.
		var context = YPackContext.ForProject(yes.Folder);
		Directory.CreateDirectory(Source);
		await _service.SetSourcesAsync([new YPackSourceEntry(Source)], context);
		var folder = Path.Combine(_files.Folder, "work", "greet");
		_files.Write("work/greet/ypack.json", """{ "name": "greet", "version": "1.0.0" }""");
		_files.Write("work/greet/init.yes", "return { hi = function(n) return 'hi ' .. n end }");
		// Run as "yes greet world", command.yes gets "world" in args[1] and reaches the module as
		// the global greet, printing "hi world".
		_files.Write("work/greet/command.yes", "print(greet.hi(args[1]))");
		await _service.PackAsync(folder, Path.Combine(_files.Folder, "greet.zip"), context);
		await _service.PublishAsync(Path.Combine(_files.Folder, "greet.zip"), context);
		var installed = await _service.InstallAsync("greet", null, YPackInstallLevel.Current, context);
		Assert.True(installed.Success, installed.Error);

		var command = yes.Run(null, "greet", "world");
		// -l loads greet as a library before the -e chunk runs.
		var library = yes.Run(null, "-l", "greet", "-e", "print(greet.hi('lib'))");

		Assert.Equal("hi world\n", command.Out);
		Assert.Equal("hi lib\n", library.Out);
	}
}
