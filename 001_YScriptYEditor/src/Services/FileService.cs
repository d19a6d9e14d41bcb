/*
 * Keeps a list of file type definitions looked up by case-insensitive name, and builds the Windows
 * open and save dialog filters from it. It also reads and writes UTF-8 text. A type's Extensions
 * string is split on commas or semicolons, and the resulting extensions serve both to match file
 * names and as "*.ext" filter patterns. List order is the order of filters and of extension
 * lookup, so the first type listed that claims an extension wins.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;
using YScript.YEditor.Models;

namespace YScript.YEditor.Services;

/// <summary>
/// Registre des types de fichiers, boîtes de dialogue de fichiers (filtres tirés des types
/// enregistrés) et lecture/écriture de fichiers texte UTF-8.
/// </summary>
class FileService : IFileService
{
    private readonly List<FileTypeDefinition> _fileTypes = new();

    public FileTypeDefinition RegisterFileType(string name, string title, string extensions, Type documentType,
        string? description = null, string? shortcut = null)
    {
        var definition = new FileTypeDefinition(name, title, extensions, documentType)
        {
            Description = description,
            Shortcut = shortcut
        };
        // Registering a name again replaces its earlier entry and moves it to the end of the list.
        _fileTypes.RemoveAll(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        _fileTypes.Add(definition);
        return definition;
    }

    public IEnumerable<FileTypeDefinition> GetFileTypes() => _fileTypes;

    public FileTypeDefinition? FindFileType(string name) =>
        _fileTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The type whose extensions hold the file name's extension, e.g. ".ys" in ".yes;.ys".</summary>
    public FileTypeDefinition? FindFileTypeByFileName(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        // A name without an extension, such as "Makefile", matches no type.
        return string.IsNullOrEmpty(extension)
            ? null
            : _fileTypes.FirstOrDefault(t => ExtensionsOf(t).Contains(extension, StringComparer.OrdinalIgnoreCase));
    }

    public string? AskNewFile(string title, string defaultType, bool acceptAll, params string[] fileTypes)
    {
        var types = SelectTypes(fileTypes);
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = BuildFilter(types, acceptAll),
            FilterIndex = Math.Max(0, types.FindIndex(t => string.Equals(t.Name, defaultType, StringComparison.OrdinalIgnoreCase))) + 1,
            DefaultExt = types.FirstOrDefault(t => string.Equals(t.Name, defaultType, StringComparison.OrdinalIgnoreCase)) is { } type
                ? ExtensionsOf(type).FirstOrDefault() ?? string.Empty
                : string.Empty
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? AskNewArchiveFile(string title, string? initialFileName = null)
    {
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = "Archive zip (*.zip)|*.zip",
            DefaultExt = ".zip",
            FileName = initialFileName ?? string.Empty
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? AskOpenFile(string title, bool acceptAll, params string[] fileTypes)
    {
        var dialog = new OpenFileDialog
        {
            Title = title,
            Filter = BuildFilter(SelectTypes(fileTypes), acceptAll),
            CheckFileExists = true
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? AskFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public void WriteFile(string content, string fileName)
    {
        // UTF8Encoding(false) writes no byte order mark.
        File.WriteAllText(fileName, content, new UTF8Encoding(false));
    }

    public string ReadTextFile(string fileName)
    {
        // A byte order mark, when present, decides the encoding; otherwise UTF-8 is used.
        return File.ReadAllText(fileName, Encoding.UTF8);
    }

    /// <summary>The named types, or every registered type when none is named.</summary>
    private List<FileTypeDefinition> SelectTypes(string[] fileTypes) =>
        fileTypes.Length == 0
            ? _fileTypes.ToList()
            : fileTypes.Select(FindFileType).OfType<FileTypeDefinition>().ToList();

    /// <summary>
    /// A null Extensions gives no extensions. Entries are trimmed and empty ones dropped, so ".yes,
    /// ;.ys" gives ".yes" and ".ys".
    /// </summary>
    private static IEnumerable<string> ExtensionsOf(FileTypeDefinition type) =>
        (type.Extensions ?? string.Empty).Split(new[] { ',', ';' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>"Script YScript (*.yes;*.ys)|*.yes;*.ys|…", then all files when accepted.</summary>
    private static string BuildFilter(IEnumerable<FileTypeDefinition> types, bool acceptAll)
    {
        var filters = types.Select(t =>
        {
            var patterns = string.Join(";", ExtensionsOf(t).Select(e => "*" + e));
            // Each type yields one description|pattern pair of the dialog filter syntax.
            return $"{t.Title} ({patterns})|{patterns}";
        }).ToList();
        // "All files" is also added when no type was found, so the filter string is never empty.
        if (acceptAll || filters.Count == 0)
        {
            filters.Add("Tous les fichiers (*.*)|*.*");
        }
        return string.Join("|", filters);
    }
}
