/*
 * An asynchronous front end to YPack. It lists, inspects, documents, searches, installs,
 * uninstalls and updates packages, searches plugins and reads their docs, reads and replaces
 * sources, and packs, publishes and ensures. Every call takes a YPackContext and an optional
 * CancellationToken and wraps its value in a YPackResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace YScript.YEditor.Services.YPack;

public interface IYPackService
{
    /// <summary>
    /// The level is nullable here, as in GetInfoAsync and GetDocAsync, whereas InstallAsync,
    /// UninstallAsync and UpdateAsync each require one.
    /// </summary>
    Task<YPackResult<IReadOnlyList<YPackInstalledPackage>>> ListInstalledAsync(YPackContext context, YPackInstallLevel? level = null, CancellationToken cancellationToken = default);

    Task<YPackResult<YPackPackageInfo>> GetInfoAsync(string name, YPackContext context, YPackInstallLevel? level = null, CancellationToken cancellationToken = default);

    Task<YPackResult<string>> GetDocAsync(string name, YPackContext context, YPackInstallLevel? level = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns matching packages together with YPackSourceError entries in one tuple; source
    /// defaults to null.
    /// </summary>
    Task<YPackResult<(IReadOnlyList<YPackPackageSummary> Packages,
                      IReadOnlyList<YPackSourceError> Errors)>> SearchAsync(
        string query,
        YPackContext context,
        string source = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same tuple shape as SearchAsync, but for plugins.
    /// </summary>
    Task<YPackResult<(IReadOnlyList<YPackPackageSummary> Packages, IReadOnlyList<YPackSourceError> Errors)>> SearchPluginsAsync(
        string query,
        YPackContext context,
        string source = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Plugin docs take an optional source, unlike GetDocAsync, which takes an install level.
    /// </summary>
    Task<YPackResult<string>> GetPluginDocAsync(
        string name,
        YPackContext context,
        string source = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// versionOrConstraint accepts a version or a constraint string; source defaults to null and
    /// force to false.
    /// </summary>
    Task<YPackResult<YPackPackageInfo>> InstallAsync(
        string name,
        string versionOrConstraint,
        YPackInstallLevel level,
        YPackContext context,
        string source = null,
        bool force = false,
        CancellationToken cancellationToken = default);

    Task<YPackResult<bool>> UninstallAsync(string name, YPackInstallLevel level, YPackContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the new package info along with the previous version, which is nullable.
    /// </summary>
    Task<YPackResult<(YPackPackageInfo NewPackage, string? OldVersion)>> UpdateAsync(string name, YPackInstallLevel level, YPackContext context, CancellationToken cancellationToken = default);

    Task<YPackResult<IReadOnlyList<YPackSourceEntry>>> GetSourcesAsync(YPackContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the complete list of source entries, matching what GetSourcesAsync returns.
    /// </summary>
    Task<YPackResult<bool>> SetSourcesAsync(IReadOnlyList<YPackSourceEntry> sources, YPackContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Packs from a source into the destZip path and yields a string result.
    /// </summary>
    Task<YPackResult<string>> PackAsync(string source, string destZip, YPackContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a zip at zipPath; source and token both default to null.
    /// </summary>
    Task<YPackResult<bool>> PublishAsync(string zipPath, YPackContext context, string source = null, string token = null, CancellationToken cancellationToken = default);

    Task<YPackResult<IReadOnlyList<string>>> EnsureAsync(YPackContext context, CancellationToken cancellationToken = default);
}
