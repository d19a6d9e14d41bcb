/*
 * Loads and saves, in matching pairs, the user's recent files, recent projects, history and
 * AppSettings, and returns the user's templates and plugins folders.
 */
using System.Collections.Generic;
using YScript.YEditor.Models;

namespace YScript.YEditor.Services;

public interface IUserService
{
    IList<string> LoadRecentFiles();

    void SaveRecentFiles(IList<string> recentFiles);

    IList<string> LoadRecentProjects();

    void SaveRecentProjects(IList<string> recentProjects);

    IList<string> LoadHistory();

    void SaveHistory(IList<string> history);

    string GetUserTemplatesFolder();

    string GetUserPluginsFolder();

    AppSettings LoadSettings();

    void SaveSettings(AppSettings settings);
}
