
/*
 * Resolves the path of the yes.exe runner by trying three places in order: the path stored in the
 * user settings, a copy next to the running application, and the build output of a sibling
 * YScript.Console project found by walking up from the application folder. The last step can
 * return null when nothing is found.
 */
namespace YScript.YEditor.Services;

public static class ScriptRunnerLocator
{
    public static string FindYesExecutable(IUserService userService)
    {
        var configured = userService.LoadSettings().YesExecutablePath;

        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }

        var local = Path.Combine(AppContext.BaseDirectory, "yes.exe");

        if (File.Exists(local))
        {
            return local;
        }

        return FindInSiblingConsoleProject("yes.exe");
    }

    private static string? FindInSiblingConsoleProject(string exeName)
    {
        // base directory looks like <root>\YScript.YEditor\bin\<Config>\net8.0\
        var dir = new DirectoryInfo(AppContext.BaseDirectory);

        // Walks up at most eight levels (i = 0 to 7) and stops early at the filesystem root, where
        // Parent is null. The first folder named YScript.YEditor, compared case-insensitively,
        // decides the result.
        for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            if (!string.Equals(dir.Name, "YScript.YEditor", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var root = dir.Parent;
            if (root == null)
            {
                return null;
            }

            // Reuses the Debug or Release segment of the running build so both projects come from
            // the same configuration, and falls back to Debug.
            var config = FindConfigurationSegment(AppContext.BaseDirectory) ?? "Debug";
            var candidate = Path.Combine(root.FullName, "YScript.Console", "bin",
                config, "net8.0", exeName);

            return File.Exists(candidate) ? candidate : null;
        }

        return null;
    }

    private static string? FindConfigurationSegment(string path)
    {
        // Splits on both separator kinds, and the first exact, case-sensitive Debug or Release
        // segment wins; for example ...\bin\Release\net8.0\ gives "Release".
        foreach (var part in path.Split(Path.DirectorySeparatorChar,
                     Path.AltDirectorySeparatorChar))
        {
            if (part == "Debug" || part == "Release")
            {
                return part;
            }
        }

        return null;
    }
}
