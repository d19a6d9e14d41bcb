// Stand-in for the ypack module of the YScript distribution (see README), preloaded so that
// require("ypack") finds it. It works for real on folder sources: a source folder holds packages
// as zip archives with a ypack.json manifest and a README.md. An http(s) source answers a
// per-source error, since no package server exists here.
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using YScript.Hosting;

namespace YScript.Libraries;

internal sealed class YPackModule(IScriptHost host)
{
	public const string ManifestFile = "ypack.json";
	private const string SourcesFile = "ypack-sources.json";
	private const string SourceMarkFile = ".ypack-source";
	private static readonly string[] Levels = ["current", "user", "global"];

	private sealed class YPackException(string message) : Exception(message);

	/// <summary>A package of a source: its manifest and the archive holding it.</summary>
	private sealed record SourcePackage(JsonObject Manifest, string Archive, string Source)
	{
		public string Name => (string?)Manifest["name"] ?? string.Empty;
		public string Version => (string?)Manifest["version"] ?? "0.0.0";
	}

	/// <summary>Opens the module: a table of functions that return nil and a message on failure.</summary>
	public static int Open(IScript script)
	{
		var module = new YPackModule(script.Host);
		script.PushNewTable();
		Add(script, "list", s => [module.List(Opt(s, 1))]);
		Add(script, "info", s => [module.Info(Arg(s, 1), Opt(s, 2))]);
		Add(script, "doc", s => [module.Doc(Arg(s, 1), Opt(s, 2))]);
		Add(script, "search", s => module.Search(Arg(s, 1), Opt(s, 2), plugins: false));
		Add(script, "searchplugins", s => module.Search(Arg(s, 1), Opt(s, 2), plugins: true));
		Add(script, "plugindoc", s => [module.SourceDoc(Arg(s, 1), Opt(s, 2))]);
		Add(script, "install", s => [module.Install(Arg(s, 1), Opt(s, 2), Opt(s, 3) ?? "current", Opt(s, 4), s.Type(5) == ScriptValueType.True)]);
		Add(script, "uninstall", s => [module.Uninstall(Arg(s, 1), Opt(s, 2) ?? "current")]);
		Add(script, "update", s => module.Update(Arg(s, 1), Opt(s, 2) ?? "current"));
		Add(script, "sources", s => [module.Sources().Select(e => e.Token == null ? (object)e.Url : new Dictionary<string, object?> { ["url"] = e.Url, ["token"] = e.Token }).ToList()]);
		Add(script, "setsources", s => [module.SetSources(s, Opt(s, 2) ?? "user")]);
		Add(script, "pack", s => [true, module.Pack(Arg(s, 1), Arg(s, 2))]);
		Add(script, "publish", s => [module.Publish(Arg(s, 1), Opt(s, 2), Opt(s, 3))]);
		Add(script, "ensure", s => [module.Ensure()]);
		return 1;
	}

	private static void Add(IScript script, string name, Func<IScript, object?[]> function)
	{
		script.PushFunction(s =>
		{
			object?[] results;
			try
			{
				results = function(s);
			}
			catch (Exception error) when (error is YPackException or IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
			{
				results = [null, error.Message];
			}
			foreach (var result in results)
				DotnetExtensions.PushValue(s, result);
			return results.Length;
		});
		script.SetField(-2, name);
	}

	private static string Arg(IScript script, int index) =>
		script.ToString(index) ?? throw new YPackException($"argument #{index} attendu (chaîne).");

	private static string? Opt(IScript script, int index) => script.ToString(index);

	// ── Installed packages ──

	private string LevelFolder(string level) => level switch
	{
		"current" => Path.GetFullPath(PackageFolders.Current),
		"user" => PackageFolders.User(host),
		"global" => PackageFolders.Global,
		_ => throw new YPackException($"niveau d'installation inconnu : '{level}'.")
	};

	private IEnumerable<(string Level, string Folder)> Installed(string? level) =>
		(level == null ? Levels : [level])
		.Select(l => (Level: l, Root: LevelFolder(l)))
		.Where(l => Directory.Exists(l.Root))
		.SelectMany(l => Directory.EnumerateDirectories(l.Root).Order()
			.Where(d => File.Exists(Path.Combine(d, ManifestFile)))
			.Select(d => (l.Level, d)));

	private List<object?> List(string? level) =>
		Installed(level).Select(p =>
		{
			var manifest = ReadManifest(Path.Combine(p.Folder, ManifestFile));
			return (object?)new Dictionary<string, object?>
			{
				["name"] = (string?)manifest["name"] ?? Path.GetFileName(p.Folder),
				["version"] = (string?)manifest["version"],
				["source"] = ReadSourceMark(p.Folder),
				["level"] = p.Level
			};
		}).ToList();

	private (string Level, string Folder) Find(string name, string? level) =>
		Installed(level).FirstOrDefault(p => Path.GetFileName(p.Folder) == name) is { Folder: not null } found
			? found
			: throw new YPackException($"le paquet '{name}' n'est pas installé.");

	private Dictionary<string, object?> Info(string name, string? level)
	{
		var (foundLevel, folder) = Find(name, level);
		return InfoOf(ReadManifest(Path.Combine(folder, ManifestFile)), foundLevel, folder, ReadSourceMark(folder));
	}

	private static Dictionary<string, object?> InfoOf(JsonObject manifest, string? level, string? folder, string? source) => new()
	{
		["name"] = (string?)manifest["name"],
		["version"] = (string?)manifest["version"],
		["type"] = (string?)manifest["type"],
		["main"] = (string?)manifest["main"],
		["description"] = (string?)manifest["description"],
		["author"] = (string?)manifest["author"],
		["license"] = (string?)manifest["license"],
		["engines"] = Map(manifest["engines"]),
		["dependencies"] = Map(manifest["dependencies"]),
		["level"] = level,
		["installdir"] = folder,
		["source"] = source
	};

	/// <summary>The installed package's README, else the one of its archive in the sources.</summary>
	private string Doc(string name, string? level)
	{
		var installed = Installed(level).FirstOrDefault(p => Path.GetFileName(p.Folder) == name);
		var readme = installed.Folder == null ? null : Path.Combine(installed.Folder, "README.md");
		return readme != null && File.Exists(readme) ? File.ReadAllText(readme) : SourceDoc(name, null);
	}

	private bool Uninstall(string name, string level)
	{
		Directory.Delete(Find(name, level).Folder, true);
		return true;
	}

	// ── Sources ──

	private string UserSourcesFile => Path.Combine(host.UserPath, "lorlarel", "yscript", SourcesFile);

	/// <summary>The working directory's (project's) list when it has one, else the user's.</summary>
	private List<(string Url, string? Token)> Sources()
	{
		var path = File.Exists(SourcesFile) ? SourcesFile : UserSourcesFile;
		if (!File.Exists(path))
			return [];
		return JsonNode.Parse(File.ReadAllText(path))!.AsArray()
			.Select(n => n is JsonObject o ? ((string?)o["url"] ?? string.Empty, (string?)o["token"]) : ((string?)n ?? string.Empty, null))
			.ToList();
	}

	private bool SetSources(IScript script, string scope)
	{
		var list = new JsonArray();
		foreach (var entry in DotnetExtensions.ToObject(script, 1) as List<object?> ?? [])
			list.Add(entry switch
			{
				string url => JsonValue.Create(url),
				Dictionary<object, object?> e => new JsonObject { ["url"] = e.GetValueOrDefault("url") as string, ["token"] = e.GetValueOrDefault("token") as string },
				_ => throw new YPackException("source invalide.")
			});
		var path = scope == "project" ? Path.GetFullPath(SourcesFile) : UserSourcesFile;
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, list.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		return true;
	}

	private static bool IsHttp(string url) =>
		url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

	private static string SourceFolder(string url) =>
		url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : Path.GetFullPath(url);

	/// <summary>Every package of the chosen source (or of all sources), and the errors of the sources that failed.</summary>
	private (List<SourcePackage> Packages, List<object?> Errors) ReadSources(string? source)
	{
		var packages = new List<SourcePackage>();
		var errors = new List<object?>();
		foreach (var url in source != null ? [source] : Sources().Select(s => s.Url))
		{
			try
			{
				if (IsHttp(url))
					throw new YPackException("aucun serveur de paquets n'est joignable.");
				var folder = SourceFolder(url);
				if (!Directory.Exists(folder))
					throw new YPackException($"le dossier '{folder}' n'existe pas.");
				foreach (var archive in Directory.EnumerateFiles(folder, "*.zip").Order())
					packages.Add(new SourcePackage(ReadArchiveManifest(archive), archive, url));
			}
			catch (Exception error) when (error is YPackException or IOException or InvalidDataException or JsonException)
			{
				errors.Add(new Dictionary<string, object?> { ["source"] = url, ["message"] = error.Message });
			}
		}
		return (packages, errors);
	}

	private object?[] Search(string query, string? source, bool plugins)
	{
		var (packages, errors) = ReadSources(source);
		var found = packages
			.Where(p => !plugins || (string?)p.Manifest["type"] == "plugin")
			.Where(p => query.Length == 0 || p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
			            || ((string?)p.Manifest["description"])?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
			.GroupBy(p => (p.Name, p.Source))
			.Select(g => g.MaxBy(p => p.Version, VersionComparer.Instance)!)
			.Select(p => (object?)new Dictionary<string, object?>
			{
				["name"] = p.Name,
				["version"] = p.Version,
				["description"] = (string?)p.Manifest["description"],
				["source"] = p.Source
			}).ToList();
		return [found, errors];
	}

	/// <summary>The newest version that satisfies the constraint, in the chosen source or the first that has it.</summary>
	private SourcePackage Resolve(string name, string? constraint, string? source)
	{
		var (packages, errors) = ReadSources(source);
		return packages.Where(p => p.Name == name && VersionComparer.Satisfies(p.Version, constraint))
			       .MaxBy(p => p.Version, VersionComparer.Instance)
		       ?? throw new YPackException(errors.Count > 0 && packages.Count == 0
			       ? string.Join(" ; ", errors.Select(e => ((Dictionary<string, object?>)e!)["message"]))
			       : $"paquet introuvable : '{name}'{(constraint == null ? "" : " " + constraint)}.");
	}

	private string SourceDoc(string name, string? source)
	{
		var package = Resolve(name, null, source);
		using var zip = ZipFile.OpenRead(package.Archive);
		using var reader = new StreamReader((zip.GetEntry("README.md") ?? throw new YPackException($"'{name}' n'a pas de documentation.")).Open());
		return reader.ReadToEnd();
	}

	// ── Installing ──

	private Dictionary<string, object?> Install(string name, string? constraint, string level, string? source, bool force)
	{
		var package = Resolve(name, constraint, source);
		var folder = Path.Combine(LevelFolder(level), name);
		var installed = Path.Combine(folder, ManifestFile);
		if (!force && File.Exists(installed) && (string?)ReadManifest(installed)["version"] == package.Version)
			return Info(name, level);

		if (Directory.Exists(folder))
			Directory.Delete(folder, true);
		ZipFile.ExtractToDirectory(package.Archive, folder);
		File.WriteAllText(Path.Combine(folder, SourceMarkFile), package.Source);
		foreach (var (dependency, version) in Map(package.Manifest["dependencies"]))
			if (!Installed(null).Any(p => Path.GetFileName(p.Folder) == dependency))
				Install(dependency, version, level, null, false);
		return Info(name, level);
	}

	private object?[] Update(string name, string level)
	{
		var folder = Find(name, level).Folder;
		var current = (string?)ReadManifest(Path.Combine(folder, ManifestFile))["version"];
		var latest = Resolve(name, null, null);
		return VersionComparer.Instance.Compare(latest.Version, current) > 0
			? [Install(name, latest.Version, level, latest.Source, true), current]
			: [Info(name, level), current];
	}

	/// <summary>Installs at the current level the dependencies of ./ypack.json that are missing.</summary>
	private List<object?> Ensure()
	{
		if (!File.Exists(ManifestFile))
			throw new YPackException($"aucun {ManifestFile} dans le dossier courant.");
		var done = new List<object?>();
		foreach (var (name, version) in Map(ReadManifest(ManifestFile)["dependencies"]))
		{
			var folder = Path.Combine(LevelFolder("current"), name, ManifestFile);
			if (File.Exists(folder) && VersionComparer.Satisfies((string?)ReadManifest(folder)["version"] ?? "", version))
				continue;
			var info = Install(name, version, "current", null, true);
			done.Add($"{name}@{info["version"]}");
		}
		return done;
	}

	// ── Packing and publishing ──

	/// <summary>Zips the folder (its manifest at the root), leaving out installed packages.</summary>
	private string Pack(string folder, string destination)
	{
		folder = Path.GetFullPath(folder);
		destination = Path.GetFullPath(destination);
		ReadManifest(Path.Combine(folder, ManifestFile));
		if (File.Exists(destination))
			File.Delete(destination);
		using var zip = ZipFile.Open(destination, ZipArchiveMode.Create);
		foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
		{
			var relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
			if (file == destination || relative.StartsWith(PackageFolders.Current + "/") || relative.Split('/').Any(p => p.StartsWith('.')))
				continue;
			zip.CreateEntryFromFile(file, relative);
		}
		return destination;
	}

	/// <summary>Copies the archive into a folder source, the first one configured when none is named.</summary>
	private bool Publish(string archive, string? source, string? token)
	{
		var manifest = ReadArchiveManifest(archive);
		var url = source ?? Sources().Select(s => s.Url).FirstOrDefault()
			?? throw new YPackException("aucune source où publier.");
		if (IsHttp(url))
			throw new YPackException($"{url} : aucun serveur de paquets n'est joignable.");
		var folder = SourceFolder(url);
		Directory.CreateDirectory(folder);
		File.Copy(archive, Path.Combine(folder, $"{manifest["name"]}-{manifest["version"]}.zip"), true);
		return true;
	}

	// ── Files ──

	private static JsonObject ReadManifest(string path) =>
		File.Exists(path)
			? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new YPackException($"{path} : manifeste invalide.")
			: throw new YPackException($"{path} introuvable.");

	private static JsonObject ReadArchiveManifest(string archive)
	{
		using var zip = ZipFile.OpenRead(archive);
		var entry = zip.GetEntry(ManifestFile) ?? throw new YPackException($"{Path.GetFileName(archive)} : pas de {ManifestFile}.");
		using var stream = entry.Open();
		return JsonNode.Parse(stream) as JsonObject ?? throw new YPackException($"{Path.GetFileName(archive)} : manifeste invalide.");
	}

	private static string? ReadSourceMark(string folder)
	{
		var path = Path.Combine(folder, SourceMarkFile);
		return File.Exists(path) ? File.ReadAllText(path) : null;
	}

	private static Dictionary<string, string> Map(JsonNode? node) =>
		node is JsonObject map ? map.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty) : [];

	/// <summary>Dotted versions compared number by number; constraints "1.2.0", "^1.2", "~1.2", "&gt;=1.0" or "*".</summary>
	private sealed class VersionComparer : IComparer<string?>
	{
		public static readonly VersionComparer Instance = new();

		private static int[] Parts(string? version) =>
			(version ?? "0").TrimStart('v').Split('.', '-').Take(3).Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();

		public int Compare(string? x, string? y)
		{
			var (a, b) = (Parts(x), Parts(y));
			for (var i = 0; i < 3; i++)
			{
				var c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
				if (c != 0)
					return c;
			}
			return 0;
		}

		public static bool Satisfies(string version, string? constraint)
		{
			if (string.IsNullOrWhiteSpace(constraint) || constraint == "*")
				return true;
			if (constraint.StartsWith(">="))
				return Instance.Compare(version, constraint[2..]) >= 0;
			if (constraint[0] is '^' or '~')
			{
				var (v, c) = (Parts(version), Parts(constraint[1..]));
				var fixedParts = constraint[0] == '^' ? 1 : 2;
				return Instance.Compare(version, constraint[1..]) >= 0
				       && Enumerable.Range(0, Math.Min(fixedParts, c.Length)).All(i => i < v.Length && v[i] == c[i]);
			}
			return Instance.Compare(version, constraint) == 0;
		}
	}
}
