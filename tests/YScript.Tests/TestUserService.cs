using YScript.YEditor.Models;
using YScript.YEditor.Services;

namespace YScript.Tests;

/// <summary>The user's settings, console history and plugins folder, kept in memory for a test.</summary>
public sealed class TestUserService : IUserService
{
	public AppSettings Settings { get; } = new();
	public string PluginsFolder { get; init; } = string.Empty;
	public List<string> History { get; private set; } = [];

	/// <summary>Settings that point the editor at the yes built beside the tests.</summary>
	public static TestUserService WithBuiltYes() => new()
	{
		Settings = { YesExecutablePath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "yes.exe" : "yes") }
	};

	public AppSettings LoadSettings() => Settings;
	public void SaveSettings(AppSettings settings) { }
	public IList<string> LoadHistory() => History.ToList();
	public void SaveHistory(IList<string> history) => History = history.ToList();
	public string GetUserPluginsFolder() => PluginsFolder;
	public string GetUserTemplatesFolder() => string.Empty;
	public IList<string> LoadRecentFiles() => [];
	public void SaveRecentFiles(IList<string> recentFiles) { }
	public IList<string> LoadRecentProjects() => [];
	public void SaveRecentProjects(IList<string> recentProjects) { }
}
