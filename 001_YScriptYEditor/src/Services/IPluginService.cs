using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace YScript.YEditor.Services;

/// <summary>
/// Tells apart YScript plugins and .NET plugins, as reported by IPlugin.Type.
/// </summary>
public enum PluginType
{
    YScript,
    Dotnet
}

/// <summary>
/// IsActive and IsLoaded are separate flags, so the interface allows one to be set without the
/// other.
/// </summary>
public interface IPlugin
{
    /// <summary>
    /// The name
    /// </summary>
    string Name { get; }

    string Title { get; }

    string Description { get; }

    string Author { get; }

    Version Version { get; }

    PluginType Type { get; }

    string FileName { get; }

    /// <summary>
    /// Get whether the plugin is active.
    /// </summary>
    bool IsActive { get; }

    /// <summary>
    /// Get whether the plugin is loaded.
    /// </summary>
    bool IsLoaded { get; }
}

public interface IPluginService
{
    void LoadPlugins();
    void UnloadPlugins();

    IList<IPlugin> GetAvailablePlugins();

    /// <summary>
    /// Version and source are plain strings, and the token lets a caller abort the install.
    /// </summary>
    Task InstallPluginAsync(string name, string version, string source, CancellationToken cancellationToken = default);

    void UninstallPlugin(string name);

    IList<IPlugin> ActivePlugins { get; }
}
