/*
 * Finds, loads, unloads, installs and removes editor plugins. ReadPlugins scans the ypack_modules
 * folder under each plugin root and keeps folders whose manifest has type "plugin". For a name
 * already in the active list it reuses that active instance, so load state survives a rescan.
 * LoadPlugins loads each plugin not yet loaded and gathers every failure into one exception; a
 * script plugin's main file runs in the shared script engine with the editor as its argument.
 * UnloadPlugins calls each returned module's unload function, then clears the active list, which
 * is the state shared by all these methods.
 */
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using YScript.Libraries;
using YScript.Runtime;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Services.YPack;

namespace YScript.YEditor.Services;

/// <summary>
/// Plugins are ypack packages of type "plugin", installed in the user's plugins folder (and in
/// <c>plugins</c> beside the editor). A YScript plugin's main file runs in the shared engine with
/// the editor as its argument; a .NET plugin's assembly is loaded.
/// </summary>
class PluginService : IPluginService
{
    /// <summary>Where ypack installs at its "current" level, under the plugins folder.</summary>
    private const string PackagesFolder = "ypack_modules";

    private const string YPackManifestFile = "ypack.json";

    private readonly IServiceProvider _services;
    private readonly IUserService _userService;
    private readonly IYScriptService _scriptService;
    private readonly IYPackService _packService;
    /// <summary>
    /// Plugins loaded since the last UnloadPlugins, in load order; ReadPlugins hands out these
    /// instances instead of building new ones.
    /// </summary>
    private readonly List<Plugin> _active = new();

    /// <summary>The editor is resolved when plugins load, since it depends on this service.</summary>
    public PluginService(IServiceProvider services, IUserService userService, IYScriptService scriptService, IYPackService packService)
    {
        _services = services;
        _userService = userService;
        _scriptService = scriptService;
        _packService = packService;
    }

    /// <summary>
    /// Returns a new list each time, so callers can't change the active list through it.
    /// </summary>
    public IList<IPlugin> ActivePlugins => _active.Cast<IPlugin>().ToList();

    /// <summary>
    /// The user's folder comes first, so its packages are listed before those beside the editor;
    /// both roots are searched in their ypack_modules subfolder.
    /// </summary>
    private IEnumerable<string> PluginFolders =>
        [_userService.GetUserPluginsFolder(), Path.Combine(AppContext.BaseDirectory, "plugins")];

    public IList<IPlugin> GetAvailablePlugins() => ReadPlugins().Cast<IPlugin>().ToList();

    private List<Plugin> ReadPlugins()
    {
        var plugins = new List<Plugin>();
        // Roots without a ypack_modules folder are skipped, and package folders are visited in
        // sorted order.
        foreach (var root in PluginFolders.Select(f => Path.Combine(f, PackagesFolder)).Where(Directory.Exists))
        {
            foreach (var folder in Directory.EnumerateDirectories(root).Order())
            {
                var manifestPath = Path.Combine(folder, YPackManifestFile);
                // Folders without a manifest, or whose manifest isn't a JSON object with type
                // "plugin", are skipped; text that isn't JSON makes JsonNode.Parse throw out of
                // ReadPlugins.
                if (!File.Exists(manifestPath) || JsonNode.Parse(File.ReadAllText(manifestPath)) is not JsonObject manifest
                    || (string?)manifest["type"] != "plugin")
                {
                    continue;
                }

                // Without a name field the folder name is used; if an active plugin has that name,
                // its instance is listed instead of a fresh one.
                var name = (string?)manifest["name"] ?? Path.GetFileName(folder);
                var active = _active.FirstOrDefault(p => p.Name == name);
                plugins.Add(active ?? new Plugin(name, manifest, folder));
            }
        }
        return plugins;
    }

    public void LoadPlugins()
    {
        var errors = new List<string>();
        // Plugins already loaded are skipped, so a second call loads only new ones; one plugin
        // failing doesn't stop the rest from being tried.
        foreach (var plugin in ReadPlugins().Where(p => !p.IsLoaded))
        {
            try
            {
                Load(plugin);
            }
            catch (Exception exception)
            {
                // Each failure is recorded as "name : message", taken from the innermost
                // exception.
                errors.Add($"{plugin.Name} : {exception.GetBaseException().Message}");
            }
        }

        if (errors.Count > 0)
        {
            // All failures are reported together, one per line, only after every plugin has been
            // tried.
            throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        }
    }

    private void Load(Plugin plugin)
    {
        if (plugin.Type == PluginType.Dotnet)
        {
            // A .NET plugin is only loaded into the process; nothing in it is called here.
            Assembly.LoadFrom(plugin.FileName);
        }
        else
        {
            var engine = _scriptService.Engine;
            // The stack height is saved so the finally block can drop the chunk, the argument and
            // any result or error message, whether or not loading succeeded.
            var top = engine.Top();
            try
            {
                // The chunk name is "@" followed by the file path; on a load failure the message
                // is read from the top of the stack.
                if (engine.Load(File.ReadAllText(plugin.FileName), "@" + plugin.FileName) != ScriptStatus.OK)
                {
                    throw new InvalidOperationException(engine.ToString(-1));
                }
                // The editor is resolved here, not in the constructor, and becomes the main
                // chunk's only argument.
                engine.PushValue(_services.GetRequiredService<IEditor>());
                // A non-null error from the call is thrown, so LoadPlugins records it and the
                // plugin is not marked loaded.
                if (engine.PCall(1, out _, 1) is { } error)
                {
                    throw error;
                }
                // A plugin may return a table whose unload function runs when the editor closes.
                plugin.Module = engine.Type(-1) == YScript.ScriptValueType.Table ? engine.Get(-1) : null;
            }
            finally
            {
                engine.Top(top);
            }
        }

        // Reached only when loading succeeded, so a failed plugin stays unloaded and is tried
        // again by the next LoadPlugins.
        plugin.IsLoaded = true;
        plugin.IsActive = true;
        _active.Add(plugin);
    }

    public void UnloadPlugins()
    {
        // Only script plugins that returned a table get an unload call; the module is pushed, its
        // unload field read and, if it is a function, called with no arguments before the stack is
        // reset.
        foreach (var plugin in _active.Where(p => p.Module != null))
        {
            var engine = _scriptService.Engine;
            var top = engine.Top();
            engine.Push(plugin.Module!.Value);
            if (engine.GetField(-1, "unload") == YScript.ScriptValueType.Function)
            {
                engine.PCall(0, out _);
            }
            engine.Top(top);
        }

        // Every active plugin, .NET ones included, is marked unloaded and dropped from the list;
        // nothing here unloads a .NET plugin's assembly.
        foreach (var plugin in _active)
        {
            plugin.IsLoaded = false;
            plugin.IsActive = false;
        }
        _active.Clear();
    }

    /// <summary>Installs through ypack, at its current level of the user's plugins folder.</summary>
    public async Task InstallPluginAsync(string name, string version, string source, CancellationToken cancellationToken = default)
    {
        var folder = _userService.GetUserPluginsFolder();
        Directory.CreateDirectory(folder);
        // The user's plugins folder is treated as a ypack project, so the package lands under its
        // ypack_modules folder where ReadPlugins looks; a failed result is thrown with ypack's
        // error text.
        var result = await _packService.InstallAsync(name, version, YPackInstallLevel.Current,
            YPackContext.ForProject(folder), source, cancellationToken: cancellationToken);
        if (!result.Success)
        {
            throw new InvalidOperationException(result.Error);
        }
    }

    public void UninstallPlugin(string name)
    {
        // Only the user's folder is searched, so plugins beside the editor can't be removed here;
        // the folder is deleted with all its contents.
        var folder = Path.Combine(_userService.GetUserPluginsFolder(), PackagesFolder, name);
        if (!Directory.Exists(folder))
        {
            throw new InvalidOperationException($"Le plugin '{name}' n'est pas installé.");
        }
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Manifest data plus load state for one plugin. Missing fields fall back: title to the name,
    /// description and author to empty, version to 0.0 when absent or unparsable, and the main file
    /// to init.yes.
    /// </summary>
    private sealed class Plugin : IPlugin
    {
        public Plugin(string name, JsonObject manifest, string folder)
        {
            Name = name;
            Title = (string?)manifest["title"] ?? name;
            Description = (string?)manifest["description"] ?? string.Empty;
            Author = (string?)manifest["author"] ?? string.Empty;
            Version = System.Version.TryParse((string?)manifest["version"], out var version) ? version : new Version(0, 0);
            FileName = Path.Combine(folder, (string?)manifest["main"] ?? "init.yes");
            // The extension decides the kind: ".dll" in any letter case means .NET, anything else
            // runs as a script.
            Type = Path.GetExtension(FileName).Equals(".dll", StringComparison.OrdinalIgnoreCase) ? PluginType.Dotnet : PluginType.YScript;
        }

        public string Name { get; }
        public string Title { get; }
        public string Description { get; }
        public string Author { get; }
        public Version Version { get; }
        public PluginType Type { get; }
        public string FileName { get; }
        public bool IsActive { get; set; }
        public bool IsLoaded { get; set; }
        public ScriptValue? Module { get; set; }
    }
}
