namespace YScript.YEditor.Services.YPack;

// Where YPack installs a package.
public enum YPackInstallLevel
{
    Current,
    Global,
    User
}

public sealed record YPackPackageSummary(string Name, string Version, string Description, string Source);

/// <summary>
/// Text fields may be null. Engines and Dependencies are always maps, possibly empty.
/// </summary>
public sealed record YPackPackageInfo(
    string? Name,
    string? Version,
    string? Description,
    string? Author,
    string? License,
    IReadOnlyDictionary<string, string> Engines,
    IReadOnlyDictionary<string, string> Dependencies,
    YPackInstallLevel? Level,
    string? InstallDir);
