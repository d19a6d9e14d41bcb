/*
 * Persists per-user editor state under a lorlarel\yeditor folder in the roaming application data.
 * Recent files, recent projects and history are stored as plain text with one entry per line, and
 * settings as indented camelCase JSON. Loads tolerate missing files by returning empty lists or
 * default settings, and saves create the folder on demand. It also provides the templates and
 * plugins subfolder paths that other services search.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace YScript.YEditor.Services;

class UserService : IUserService
{
    /// <summary>
    /// Shared by load and save so that settings.json keys round-trip with the same lowercase-first
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private const string SettingsFileName = "settings.json";

    private static string GetUserFolder()
    {
        return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ApplicationData), "lorlarel", "yeditor");
    }

    private static string GetUserPersonalFile(string file)
    {
        return Path.Combine(GetUserFolder(), file);
    }

    private static IList<string> LoadLines(string file)
    {
        var path = GetUserPersonalFile(file);

        // A missing file gives an empty list, never null.
        return File.Exists(path) ? File.ReadAllLines(path) : new List<string>();
    }

    private static void SaveLines(string file, IList<string> lines)
    {
        var path = GetUserPersonalFile(file);
        var folder = Path.GetDirectoryName(path)!;

        // On a fresh machine the folder does not exist yet, so the first save creates it.
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Replaces the whole file with the given lines.
        File.WriteAllLines(path, lines);
    }

    public IList<string> LoadRecentFiles()
    {
        return LoadLines("recent-files.txt");
    }

    public void SaveRecentFiles(IList<string> recentFiles)
    {
        SaveLines("recent-files.txt", recentFiles);
    }

    public IList<string> LoadRecentProjects()
    {
        return LoadLines("recent-projects.txt");
    }

    public void SaveRecentProjects(IList<string> recentProjects)
    {
        SaveLines("recent-projects.txt", recentProjects);
    }

    public IList<string> LoadHistory()
    {
        return LoadLines("history.txt");
    }

    public void SaveHistory(IList<string> history)
    {
        SaveLines("history.txt", history);
    }

    /// <summary>
    /// Returns the path only; the folder is not created here.
    /// </summary>
    public string GetUserTemplatesFolder()
    {
        return Path.Combine(GetUserFolder(), "templates");
    }

    public string GetUserPluginsFolder()
    {
        return Path.Combine(GetUserFolder(), "plugins");
    }

    public Models.AppSettings LoadSettings()
    {
        var path = GetUserPersonalFile(SettingsFileName);

        if (!File.Exists(path))
        {
            return new Models.AppSettings();
        }

        var json = File.ReadAllText(path);

        // A JSON literal null deserializes to null and is replaced by default settings. Malformed
        // JSON makes the deserializer throw a JsonException.
        return JsonSerializer.Deserialize<Models.AppSettings>(json, JsonOptions)
            ?? new Models.AppSettings();
    }

    public void SaveSettings(Models.AppSettings settings)
    {
        var path = GetUserPersonalFile(SettingsFileName);
        var folder = Path.GetDirectoryName(path)!;

        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
