namespace YScript.YEditor.Services.YPack;

// Where YPack installs a package.
public enum YPackInstallLevel
{
    Current,
    Global,
    User
}

/// <summary>
/// Un paquet installé tel que rapporté par ypack.list.
/// </summary>
public sealed record YPackInstalledPackage(string Name, string Version, string? Source, YPackInstallLevel Level);

/// <summary>
/// Métadonnées d'un paquet (ypack.info, ypack.install, ypack.update).
/// </summary>
public sealed record YPackPackageInfo(
    string Name,
    string Version,
    string? Description,
    string? Author,
    string? License,
    IReadOnlyDictionary<string, string> Engines,
    IReadOnlyDictionary<string, string> Dependencies,
    YPackInstallLevel? Level,
    string? InstallDir);

/// <summary>
/// Résultat d'une recherche dans une source (ypack.search / ypack.searchplugins).
/// </summary>
public sealed record YPackPackageSummary(string Name, string Version, string? Description, string Source);

/// <summary>
/// Une source configurée dans ypack.sources, avec son jeton éventuel (sources privées).
/// </summary>
public sealed record YPackSourceEntry(string Url, string? Token = null)
{
    public bool IsHttp => Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                          || Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Erreur non bloquante rencontrée sur une source lors d'une recherche.
/// </summary>
public sealed record YPackSourceError(string Source, string Message);

/// <summary>
/// Résultat d'une opération YPack : succès + valeur, ou échec avec message.
/// </summary>
public readonly struct YPackResult<T>
{
    private YPackResult(bool success, T? value, string? error)
    {
        Success = success;
        Value = value;
        Error = error;
    }

    /// <summary>
    /// Value is meaningful only when Success is true; a default instance reads as failed with a
    /// null Error.
    /// </summary>
    public bool Success { get; }
    public T? Value { get; }
    public string? Error { get; }

    /// <summary>
    /// A null value still reports success, so a null Value must not be read as failure.
    /// </summary>
    public static YPackResult<T> Ok(T value)
        => new(true, value, null);

    public static YPackResult<T> Fail(string error)
        => new(false, default, error);
}
