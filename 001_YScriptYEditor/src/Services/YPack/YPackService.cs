/*
 * Runs one function of the `ypack` script module per call and turns its Lua-style return values
 * into typed C# records. Each public method passes a function name, a positional argument list and
 * a result reader to InvokeAsync. InvokeAsync takes a single process-wide permit and then runs
 * InvokeCore on the thread pool. InvokeCore switches the current directory, builds a fresh engine,
 * calls the function and treats a nil or false first result as failure. The conversion helpers at
 * the end read the returned lists and dictionaries, falling back to empty values when a field is
 * absent.
 */
using YScript.Hosting;
using YScript.Libraries;

namespace YScript.YEditor.Services.YPack;

/// <summary>
/// Exécute l'API YPack (`require("ypack")`) dans une instance YScript dédiée
/// à YEditor. Chaque appel monte les librairies standard + IO, OS et dotnet pour que
/// ypack fonctionne.
/// </summary>
/// <remarks>
/// Le répertoire courant du processus est changé pendant l'appel au module :
/// les fonctions ypack (install, update, pack, publish) utilisent des chemins
/// relatifs. Un sémaphore sérialise les opérations pour éviter les courses sur ce
/// répertoire global du process.
/// </remarks>
public sealed class YPackService : IYPackService
{
    /// <summary>
    /// A null level is still pushed as nil at its position, so the Lua function sees it as an
    /// omitted first argument rather than shifting later arguments.
    /// </summary>
    public Task<YPackResult<IReadOnlyList<YPackInstalledPackage>>> ListInstalledAsync(
        YPackContext context,
        YPackInstallLevel? level = null,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "list", [level?.ToLuaLevel()], results =>
            (IReadOnlyList<YPackInstalledPackage>)AsTableList(results[0]).Select(ToInstalledPackage).ToList(),
            cancellationToken);

    /// <summary>
    /// The reader cannot see a nil first result, because InvokeCore already returns Fail for it; a
    /// non-table first value becomes a record with empty name and version.
    /// </summary>
    public Task<YPackResult<YPackPackageInfo>> GetInfoAsync(
        string name,
        YPackContext context,
        YPackInstallLevel? level = null,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "info", [name, level?.ToLuaLevel()], results =>
            ToPackageInfo(AsDict(results[0]))!, cancellationToken);

    /// <summary>
    /// The first result is cast straight to string, so a non-string, non-nil value makes the cast
    /// throw instead of giving a Fail result.
    /// </summary>
    public Task<YPackResult<string?>> GetDocAsync(
        string name,
        YPackContext context,
        YPackInstallLevel? level = null,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "doc", [name, level?.ToLuaLevel()], results => (string?)results[0], cancellationToken);

    /// <summary>
    /// The function may return one or two tables: matches first, then per-source errors.
    /// </summary>
    public Task<YPackResult<(IReadOnlyList<YPackPackageSummary> Packages, IReadOnlyList<YPackSourceError> Errors)>> SearchAsync(
        string query,
        YPackContext context,
        string? source = null,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "search", [query, source], results =>
        {
            var items = AsTableList(results[0]).Select(v => ToSummary(AsDict(v))!).ToList();
            // With a single result there were no source errors to report, so an empty list is
            // returned instead of null.
            var errors = results.Length > 1
                ? AsTableList(results[1]).Select(v => ToSourceError(AsDict(v))!).ToList()
                : new List<YPackSourceError>();
            return ((IReadOnlyList<YPackPackageSummary>)items, (IReadOnlyList<YPackSourceError>)errors);
        }, cancellationToken);

    /// <summary>
    /// Same result shape as SearchAsync, only the Lua function name differs.
    /// </summary>
    public Task<YPackResult<(IReadOnlyList<YPackPackageSummary> Packages, IReadOnlyList<YPackSourceError> Errors)>> SearchPluginsAsync(
        string query,
        YPackContext context,
        string? source = null,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "searchplugins", [query, source], results =>
        {
            // Matches and source errors are read exactly as in SearchAsync.
            var items = AsTableList(results[0]).Select(v => ToSummary(AsDict(v))!).ToList();
            var errors = results.Length > 1
                ? AsTableList(results[1]).Select(v => ToSourceError(AsDict(v))!).ToList()
                : new List<YPackSourceError>();
            return ((IReadOnlyList<YPackPackageSummary>)items, (IReadOnlyList<YPackSourceError>)errors);
        }, cancellationToken);

    public Task<YPackResult<string?>> GetPluginDocAsync(
        string name,
        YPackContext context,
        string? source = null,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "plugindoc", [name, source], results => (string?)results[0], cancellationToken);

    /// <summary>
    /// Arguments are positional; for example name "json", constraint null, no source and force
    /// false push "json", nil, the level, nil and false.
    /// </summary>
    public Task<YPackResult<YPackPackageInfo>> InstallAsync(
        string name,
        string? versionOrConstraint,
        YPackInstallLevel level,
        YPackContext context,
        string? source = null,
        bool force = false,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "install", [name, versionOrConstraint, level.ToLuaLevel(), source, force], results =>
            ToPackageInfo(AsDict(results[0]))!, cancellationToken);

    /// <summary>
    /// A non-boolean first result makes the cast throw; nil and false have already been turned into
    /// Fail by InvokeCore.
    /// </summary>
    public Task<YPackResult<bool>> UninstallAsync(
        string name,
        YPackInstallLevel level,
        YPackContext context,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "uninstall", [name, level.ToLuaLevel()], results =>
            (bool)(results[0] ?? true), cancellationToken);

    /// <summary>
    /// The second result is the version that was replaced; a missing first table gives an info
    /// record with empty fields rather than null.
    /// </summary>
    public Task<YPackResult<(YPackPackageInfo NewPackage, string? OldVersion)>> UpdateAsync(
        string name,
        YPackInstallLevel level,
        YPackContext context,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "update", [name, level.ToLuaLevel()], results =>
            (ToPackageInfo(AsDict(results[0]))!, results.Length > 1 ? results[1] as string : null),
            cancellationToken);

    /// <summary>
    /// Each entry is either a bare URL string or a table with url and token, and ToSourceEntry
    /// accepts both.
    /// </summary>
    public Task<YPackResult<IReadOnlyList<YPackSourceEntry>>> GetSourcesAsync(
        YPackContext context,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "sources", [], results =>
            (IReadOnlyList<YPackSourceEntry>)AsTableList(results[0]).Select(ToSourceEntry).ToList(),
            cancellationToken);

    /// <summary>
    /// The scope string comes from the context, not from the entries: a project context sends
    /// "project" and any other context sends "user".
    /// </summary>
    public Task<YPackResult<bool>> SetSourcesAsync(
        IReadOnlyList<YPackSourceEntry> sources,
        YPackContext context,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "setsources", [sources, context.IsProject ? "project" : "user"], results =>
            (bool)(results[0] ?? true), cancellationToken);

    /// <summary>
    /// Only the second result is kept; with a single truthy result the value is null even though
    /// the call succeeded.
    /// </summary>
    public Task<YPackResult<string?>> PackAsync(
        string source,
        string destZip,
        YPackContext context,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "pack", [source, destZip], results =>
            results.Length > 1 ? results[1] as string : null, cancellationToken);

    /// <summary>
    /// A null source or token is pushed as nil, leaving the choice of defaults to the Lua side.
    /// </summary>
    public Task<YPackResult<bool>> PublishAsync(
        string zipPath,
        YPackContext context,
        string? source = null,
        string? token = null,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "publish", [zipPath, source, token], results =>
            (bool)(results[0] ?? true), cancellationToken);

    /// <summary>
    /// Every element must be a string; any other element makes the cast throw while results are
    /// read.
    /// </summary>
    public Task<YPackResult<IReadOnlyList<string>>> EnsureAsync(
        YPackContext context,
        CancellationToken cancellationToken = default)
        => InvokeAsync(context, "ensure", [], results =>
            (IReadOnlyList<string>)AsTableList(results[0]).Select(v => (string)v).ToList(),
            cancellationToken);

    // Le verrou sérialise les appels : le répertoire courant est global au processus.
    private async Task<YPackResult<T>> InvokeAsync<T>(
        YPackContext context,
        string function,
        IReadOnlyList<object?> args,
        Func<object?[], T> readResult,
        CancellationToken cancellationToken)
    {
        // The cancellation token can only abort this wait or the start of Task.Run; once
        // InvokeCore is running it finishes on its own.
        await _cwdGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Exceptions thrown inside InvokeCore, such as NotSupportedException from PushArg or a
            // failed cast in readResult, surface from this await instead of becoming Fail results.
            return await Task.Run(() => InvokeCore<T>(context, function, args, readResult), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so that a throwing call or a cancelled Task.Run does not leave
            // the permit taken for every later call.
            _cwdGate.Release();
        }
    }

    /// <summary>
    /// Runs under the semaphore. It calls require, fetches the field, pushes the arguments and
    /// calls the function; results are read from the slot the function occupied.
    /// </summary>
    private static YPackResult<T> InvokeCore<T>(
        YPackContext context,
        string function,
        IReadOnlyList<object?> args,
        Func<object?[], T> readResult)
    {
        // Saved before any change so the finally block can restore it even when the engine or the
        // call throws.
        var previousCwd = Environment.CurrentDirectory;
        try
        {
            // Le répertoire d'exécution est le répertoire passé pour le contexte (projet YEditor).
            Environment.CurrentDirectory = context.WorkingDirectory;

            // A new engine per call keeps no Lua state between calls; `using` disposes it on every
            // return path.
            using var script = new ScriptEngine(new LocalSystemHost());
            script.OpenLibs().OpenIOLib().OpenOSLib().OpenDotnetLib();

            script.GetGlobal("require");
            script.PushString("ypack");
            // Asks for exactly one result, so only the module value is left on the stack.
            var pcallError = script.PCall(1, out _, 1);
            if (pcallError is not null)
                return YPackResult<T>.Fail(script.ToString(-1) ?? pcallError.Message);

            var mod = script.Top();
            script.GetField(mod, function);
            if (!script.IsFunction(-1))
            {
                // Pops both the non-function value and the module before returning.
                script.Pop(2);
                return YPackResult<T>.Fail($"ypack.{function} n'existe pas.");
            }

            // Results of the call replace the function, so the first result lands at this index
            // and the rest follow it.
            var fnSlot = script.Top();
            foreach (var arg in args)
                PushArg(script, arg);

            var luaError = script.PCall(args.Count, out var resultCount);
            if (luaError is not null)
                return YPackResult<T>.Fail(script.ToString(-1) ?? luaError.Message);

            // Follows the Lua convention of returning nil or false plus a message, e.g. nil, "not
            // found" gives Fail("not found").
            if (script.Type(fnSlot) == ScriptValueType.Nil || script.Type(fnSlot) == ScriptValueType.False)
            {
                var err = resultCount > 1 ? script.ToString(fnSlot + 1) : null;
                return YPackResult<T>.Fail(err ?? "Erreur inconnue.");
            }

            // Results are converted from fnSlot upward, in return order.
            var results = new object?[resultCount];
            for (int i = 0; i < resultCount; i++)
                results[i] = DotnetExtensions.ToObject(script, fnSlot + i);

            return YPackResult<T>.Ok(readResult(results));
        }
        finally
        {
            Environment.CurrentDirectory = previousCwd;
        }
    }

    /// <summary>
    /// Maps a C# argument to a script value; int and long are both pushed as integers, and any
    /// other type throws NotSupportedException.
    /// </summary>
    private static void PushArg(IScript script, object? value)
    {
        switch (value)
        {
            case null:
                script.PushNil();
                break;
            case bool b:
                script.PushBool(b);
                break;
            case string s:
                script.PushString(s);
                break;
            case int i:
                script.PushInt(i);
                break;
            case long l:
                script.PushInt(l);
                break;
            // Any sequence of source entries, including a list, is sent as one Lua array table.
            case IEnumerable<YPackSourceEntry> srcs:
                PushSources(script, srcs);
                break;
            default:
                throw new NotSupportedException($"Type d'argument ypack non supporté : {value.GetType()}.");
        }
    }

    /// <summary>
    /// Builds a 1-based array: for sources "a" and "b" with token "t" the table is { "a", { url =
    /// "b", token = "t" } }.
    /// </summary>
    private static void PushSources(IScript script, IEnumerable<YPackSourceEntry> sources)
    {
        script.PushNewTable();
        var tableSlot = script.Top();
        long index = 1;
        foreach (var source in sources)
        {
            // Entries without a token stay plain strings, which ToSourceEntry reads back as
            // token-less entries.
            if (source.Token is null)
            {
                script.PushString(source.Url);
            }
            else
            {
                script.PushNewTable();
                var entrySlot = script.Top();
                script.PushString(source.Url);
                script.RawSetField(entrySlot, "url");
                script.PushString(source.Token);
                script.RawSetField(entrySlot, "token");
            }
            // Stores the value just built at the next index of the outer table before moving to
            // the next entry.
            script.RawSetI(tableSlot, index);
            index++;
        }
    }

    // Helpers de conversion.
    private static List<object?> AsTableList(object? value)
        => value as List<object?> ?? new List<object?>();

    /// <summary>
    /// Anything other than a dictionary, including null, yields an empty dictionary, so the record
    /// builders fall back to their defaults.
    /// </summary>
    private static Dictionary<object, object?> AsDict(object? value)
        => value as Dictionary<object, object?> ?? new Dictionary<object, object?>();

    /// <summary>
    /// A present but non-string value counts as missing and gives null.
    /// </summary>
    private static string? GetString(IReadOnlyDictionary<object, object?> dict, string key)
        => dict.TryGetValue(key, out var v) ? v as string : null;

    private static IReadOnlyDictionary<string, string> GetStringMap(IReadOnlyDictionary<object, object?> dict, string key)
    {
        // Keys and values are turned into text, and null becomes the empty string; ToDictionary
        // throws if two keys give the same text.
        if (dict.TryGetValue(key, out var v) && v is Dictionary<object, object?> sub)
            return sub.ToDictionary(kv => kv.Key?.ToString() ?? string.Empty, kv => kv.Value?.ToString() ?? string.Empty);
        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Unlike ToPackageInfo, ParseLuaLevel is called even when the level field is absent.
    /// </summary>
    private static YPackInstalledPackage? ToInstalledPackage(object? value)
    {
        var dict = AsDict(value);
        return new YPackInstalledPackage(
            Name: GetString(dict, "name") ?? string.Empty,
            Version: GetString(dict, "version") ?? string.Empty,
            Source: GetString(dict, "source"),
            Level: GetString(dict, "level").ParseLuaLevel());
    }

    /// <summary>
    /// The level is parsed only when the field holds a string, otherwise it stays null.
    /// </summary>
    private static YPackPackageInfo? ToPackageInfo(IReadOnlyDictionary<object, object?> dict)
    {
        return new YPackPackageInfo(
            Name: GetString(dict, "name") ?? string.Empty,
            Version: GetString(dict, "version") ?? string.Empty,
            Description: GetString(dict, "description"),
            Author: GetString(dict, "author"),
            License: GetString(dict, "license"),
            Engines: GetStringMap(dict, "engines"),
            Dependencies: GetStringMap(dict, "dependencies"),
            Level: GetString(dict, "level") is { } lvl ? lvl.ParseLuaLevel() : null,
            InstallDir: GetString(dict, "installdir"));
    }

    /// <summary>
    /// A missing source becomes the empty string here, whereas in ToInstalledPackage it stays null.
    /// </summary>
    private static YPackPackageSummary? ToSummary(IReadOnlyDictionary<object, object?> dict)
        => new(
            Name: GetString(dict, "name") ?? string.Empty,
            Version: GetString(dict, "version") ?? string.Empty,
            Description: GetString(dict, "description"),
            Source: GetString(dict, "source") ?? string.Empty);

    private static YPackSourceError? ToSourceError(IReadOnlyDictionary<object, object?> dict)
        => new(
            Source: GetString(dict, "source") ?? string.Empty,
            Message: GetString(dict, "message") ?? string.Empty);

    /// <summary>
    /// The inverse of PushSources; a value that is neither a string nor a dictionary gives an entry
    /// with an empty URL.
    /// </summary>
    private static YPackSourceEntry ToSourceEntry(object? value) => value switch
    {
        string url => new YPackSourceEntry(url),
        Dictionary<object, object?> entry => new YPackSourceEntry(
            Url: GetString(entry, "url") ?? string.Empty,
            Token: GetString(entry, "token")),
        _ => new YPackSourceEntry(string.Empty),
    };

    /// <summary>
    /// Static, so one permit is shared by all instances of the service, matching the process-wide
    /// current directory it guards.
    /// </summary>
    private static readonly SemaphoreSlim _cwdGate = new(1, 1);
}
