/*
 * Main editor view model: open documents, tool panels, recent files and projects, the current
 * project, and the editor as scripts see it through IEditor. StartApplication registers the file
 * types, initializes the text editor, fills the recent lists and loads plugins; files are opened
 * through the types it registers, so it comes first. Documents enter only through AddDocument,
 * which subscribes to their close request and makes them current, and leave through CloseAsync,
 * which unsubscribes, picks a new current document and disposes them. CloseAllAsync unloads
 * plugins only once every document has closed. Recent lists keep the latest entry first, cap at
 * ten and are saved after each change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using YScript.Dotnet;
using YScript.YEditor.AvalonEditor;
using YScript.YEditor.Debugging;
using YScript.YEditor.Documents;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Models;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;
using YScript.YEditor.ViewModels.Documents;
using YScript.YEditor.ViewModels.Messages;

namespace YScript.YEditor.ViewModels;

/// <summary>
/// La fenêtre principale : documents ouverts, panneaux d'outils, projet courant, et l'éditeur tel
/// que les scripts le voient (<see cref="IEditor"/>).
/// </summary>
[MetaAsType(typeof(IEditor))]
public partial class MainWindowViewModel : ObservableRecipient, IEditor,
    IRecipient<OpenFileRequestMessage>, IRecipient<OpenPackageManagerRequestMessage>
{
    /// <summary>Noms des types de fichiers de l'éditeur ; les modèles de fichiers portent ces noms.</summary>
    public const string TextFileType = "Text";
    public const string ScriptFileType = "YScript";
    public const string XmlFileType = "Xml";
    public const string JsonFileType = "Json";
    public const string MarkdownFileType = "Markdown";

    /// <summary>
    /// Cap for both recent lists; AddRecent drops entries beyond it from the end.
    /// </summary>
    private const int MaxRecentItems = 10;

    private readonly IServiceProvider _services;
    private readonly IFileService _fileService;
    private readonly IDialogService _dialogService;
    private readonly IUserService _userService;
    private readonly IPluginService _pluginService;
    private readonly IAvalonEditService _avalonEditService;
    private readonly ITemplateService _templateService;
    private readonly IProjectService _projectService;
    /// <summary>
    /// Shared by all file types and never reset, so new-file titles stay unique for the session: a
    /// new text file then a new JSON file give "Nouveau 1.txt" and "Nouveau 2.json".
    /// </summary>
    private int _newFileCount;

    [ObservableProperty]
    private DocumentViewModel? _currentDocument;

    [ObservableProperty]
    private ProjectViewModel? _currentProject;

    public MainWindowViewModel(IServiceProvider services, IFileService fileService, IDialogService dialogService,
        IUserService userService, IPluginService pluginService, IAvalonEditService avalonEditService,
        ITemplateService templateService, IProjectService projectService)
    {
        _services = services;
        _fileService = fileService;
        _dialogService = dialogService;
        _userService = userService;
        _pluginService = pluginService;
        _avalonEditService = avalonEditService;
        _templateService = templateService;
        _projectService = projectService;
        // Scripts get dialogs through a wrapper around the editor's own dialog service.
        DialogService = new ScriptDialogService(dialogService);
        // The tool panels are resolved from the container once, here.
        Tools =
        [
            services.GetRequiredService<ScriptRunViewModel>(),
            services.GetRequiredService<DecompilerViewModel>(),
            services.GetRequiredService<ScriptEngineConsoleViewModel>(),
            services.GetRequiredService<DapClientSession>()
        ];
    }

    public ObservableCollection<DocumentViewModel> Documents { get; } = [];

    /// <summary>Panneaux d'outils du bas : exécution, décompileur, console, débogage.</summary>
    public ObservableCollection<object> Tools { get; }

    /// <summary>Types de fichiers proposés par le bouton « Nouveau ».</summary>
    public ObservableCollection<FileTypeDefinition> FileTypes { get; } = [];

    public ObservableCollection<string> RecentFiles { get; } = [];

    public ObservableCollection<string> RecentProjects { get; } = [];

    public IEditorDialogService DialogService { get; }

    public IPluginService Plugins => _pluginService;

    /// <summary>
    /// Démarrage, une seule fois : types de fichiers, coloration, plugins, fichiers et projets récents.
    /// </summary>
    public void StartApplication()
    {
        _fileService.RegisterFileType(TextFileType, "Fichier texte", ".txt", typeof(TextDocumentViewModel));
        // Several extensions are separated by semicolons; NewFile takes the first one for titles.
        _fileService.RegisterFileType(ScriptFileType, "Script YScript", ".yes;.ys", typeof(ScriptDocumentViewModel));
        _fileService.RegisterFileType(XmlFileType, "Fichier XML", ".xml", typeof(XmlDocumentViewModel));
        _fileService.RegisterFileType(JsonFileType, "Fichier JSON", ".json", typeof(JsonDocumentViewModel));
        _fileService.RegisterFileType(MarkdownFileType, "Fichier Markdown", ".md;.markdown", typeof(MarkdownDocumentViewModel));
        foreach (var type in _fileService.GetFileTypes())
        {
            FileTypes.Add(type);
        }

        _avalonEditService.Initialize();

        foreach (var file in _userService.LoadRecentFiles())
        {
            RecentFiles.Add(file);
        }
        foreach (var folder in _userService.LoadRecentProjects())
        {
            RecentProjects.Add(folder);
        }

        try
        {
            // Plugins load after the file types and recent lists are in place; failures are
            // gathered by LoadPlugins and shown without stopping startup.
            _pluginService.LoadPlugins();
        }
        catch (Exception exception)
        {
            // The error dialog isn't awaited, so StartApplication returns at once.
            _ = _dialogService.DisplayErrorAsync(exception, "Chargement des plugins");
        }
    }

    /// <summary>
    /// Moves the active flag from the old current document to the new one, so at most one document
    /// carries it.
    /// </summary>
    partial void OnCurrentDocumentChanged(DocumentViewModel? oldValue, DocumentViewModel? newValue)
    {
        if (oldValue != null)
        {
            oldValue.IsActiveDocument = false;
        }
        if (newValue != null)
        {
            newValue.IsActiveDocument = true;
        }
    }

    #region Documents

    [RelayCommand]
    public void NewFile(string fileType)
    {
        // An unknown type name throws; the first extension becomes the title suffix, e.g.
        // ".yes;.ys" gives "Nouveau 1.yes", and a type without extensions gets none.
        var type = _fileService.FindFileType(fileType)
                   ?? throw new ArgumentException($"Type de fichier inconnu : '{fileType}'.", nameof(fileType));
        var extension = type.Extensions?.Split(';', StringSplitOptions.RemoveEmptyEntries)[0] ?? string.Empty;
        var title = $"Nouveau {++_newFileCount}{extension}";
        var document = CreateDocument(type);
        // The initial text is the type's file template rendered with the new title.
        document.OpenAsNew(type.Name, title, _templateService.RenderFileTemplate(type.Name, string.Empty, title));
        AddDocument(document);
    }

    [RelayCommand]
    public void NewTextFile() => NewFile(TextFileType);

    [RelayCommand]
    public void OpenFile()
    {
        var fileName = _fileService.AskOpenFile("Ouvrir un fichier", true);
        if (fileName != null)
        {
            OpenFile(fileName);
        }
    }

    /// <summary>Ouvre le fichier, ou active son onglet s'il est déjà ouvert.</summary>
    public void OpenFile(string fileName)
    {
        var fullPath = Path.GetFullPath(fileName);
        // Paths are made full and compared without letter case, so a relative path or another
        // casing of an open file activates its tab instead of opening it twice.
        var existing = Documents.FirstOrDefault(d => string.Equals(d.FileName, fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            CurrentDocument = existing;
            return;
        }

        // Files with an unregistered extension open as plain text.
        var type = _fileService.FindFileTypeByFileName(fullPath) ?? _fileService.FindFileType(TextFileType);
        var document = CreateDocument(type);
        document.OpenAsFile(fullPath);
        // A failed load has been reported by the document, which then has no file.
        if (document.FileName is null)
        {
            document.Dispose();
            return;
        }

        AddDocument(document);
        // Only files that loaded go into the recent list, which is saved at once.
        AddRecent(RecentFiles, fullPath);
        _userService.SaveRecentFiles(RecentFiles);
    }

    [RelayCommand]
    private void OpenRecentFile(string fileName) => OpenFile(fileName);

    [RelayCommand]
    private void Save() => CurrentDocument?.Save();

    [RelayCommand]
    private void SaveAs()
    {
        var document = CurrentDocument;
        if (document is null)
        {
            return;
        }

        var fileName = _fileService.AskNewFile("Enregistrer sous", document.FileType, true);
        // The recent list changes only when a name was chosen and the save succeeded.
        if (fileName != null && document.Save(fileName))
        {
            AddRecent(RecentFiles, fileName);
            _userService.SaveRecentFiles(RecentFiles);
        }
    }

    [RelayCommand]
    private Task CloseDocument() => CurrentDocument is { } document ? CloseAsync(document, false) : Task.CompletedTask;

    /// <summary>Ferme le document (en demandant d'enregistrer, sauf <paramref name="dontSave"/>).</summary>
    public async Task<bool> CloseAsync(DocumentViewModel document, bool dontSave)
    {
        // The document decides whether it closes, asking to save unless told not to; false means
        // the close was cancelled and nothing here changes.
        if (!await document.CloseAsync(dontSave))
        {
            return false;
        }

        // Unsubscribing before removal keeps a later close request from this document from
        // reaching the editor.
        document.CloseRequested -= Document_CloseRequested;
        Documents.Remove(document);
        if (CurrentDocument == document)
        {
            // The last remaining tab becomes current, or none if no document is left.
            CurrentDocument = Documents.LastOrDefault();
        }
        document.Dispose();
        return true;
    }

    /// <summary>Ferme tous les documents ; false dès que l'utilisateur en annule un.</summary>
    public async Task<bool> CloseAllAsync()
    {
        // A copy is iterated because CloseAsync removes from Documents; the first cancelled close
        // stops the loop and leaves plugins loaded.
        foreach (var document in Documents.ToList())
        {
            if (!await CloseAsync(document, false))
            {
                return false;
            }
        }

        _pluginService.UnloadPlugins();
        return true;
    }

    private DocumentViewModel CreateDocument(FileTypeDefinition type) =>
        (DocumentViewModel)_services.GetRequiredService(type.DocumentType);

    private void AddDocument(DocumentViewModel document)
    {
        document.CloseRequested += Document_CloseRequested;
        Documents.Add(document);
        CurrentDocument = document;
    }

    /// <summary>
    /// Documents ask to close themselves through this event; the close isn't awaited.
    /// </summary>
    private void Document_CloseRequested(object? sender, bool dontSave)
    {
        if (sender is DocumentViewModel document)
        {
            _ = CloseAsync(document, dontSave);
        }
    }

    private static void AddRecent(ObservableCollection<string> list, string item)
    {
        // An existing entry, matched without letter case, moves to the front instead of being
        // added twice; e.g. reopening the fifth entry makes it first, while an eleventh new entry
        // pushes the oldest off the end.
        var existing = list.FirstOrDefault(i => string.Equals(i, item, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            list.Remove(existing);
        }
        list.Insert(0, item);
        while (list.Count > MaxRecentItems)
        {
            list.RemoveAt(list.Count - 1);
        }
    }

    public void Receive(OpenFileRequestMessage message) => OpenFile(message.FileName);

    #endregion

    #region Edit menu

    [RelayCommand]
    private void Undo() => CurrentDocument?.Undo();

    [RelayCommand]
    private void Redo() => CurrentDocument?.Redo();

    [RelayCommand]
    private void Cut() => CurrentDocument?.Cut();

    [RelayCommand]
    private void Copy() => CurrentDocument?.Copy();

    [RelayCommand]
    private void Paste() => CurrentDocument?.Paste();

    [RelayCommand]
    private void Delete() => CurrentDocument?.Delete();

    [RelayCommand]
    private void SelectAll() => CurrentDocument?.SelectAll();

    #endregion

    #region Projects

    [RelayCommand]
    private void OpenProjectFolder()
    {
        var folder = _fileService.AskFolder("Ouvrir un dossier de projet");
        if (folder != null)
        {
            OpenProject(folder);
        }
    }

    [RelayCommand]
    private void OpenRecentProject(string folder) => OpenProject(folder);

    /// <summary>Le dossier devient le projet courant (le précédent est fermé).</summary>
    public void OpenProject(string folder)
    {
        ProjectContext context;
        try
        {
            // A folder that can't be opened is reported and the current project stays open.
            context = _projectService.OpenProject(folder);
        }
        catch (Exception exception)
        {
            _ = _dialogService.DisplayErrorAsync(exception, "Ouverture du projet");
            return;
        }

        // The old project is closed only after the new one opened; the recent entry is the full
        // root path from the context.
        CloseProject();
        CurrentProject = ActivatorUtilities.CreateInstance<ProjectViewModel>(_services, context);
        AddRecent(RecentProjects, context.RootPath);
        _userService.SaveRecentProjects(RecentProjects);
    }

    [RelayCommand]
    private async Task NewProject()
    {
        var dialog = new NewProjectDialogViewModel();
        await _dialogService.ShowCustomDialogAsync("Nouveau projet", new NewProjectDialogView { DataContext = dialog });
        // Cancelling either the dialog or the folder picker creates nothing.
        if (!dialog.Confirmed)
        {
            return;
        }

        var folder = _fileService.AskFolder("Dossier du nouveau projet");
        if (folder is null)
        {
            return;
        }

        try
        {
            _projectService.CreateProject(folder, dialog.SelectedType, dialog.CreateYPackManifest);
        }
        catch (Exception exception)
        {
            await _dialogService.DisplayErrorAsync(exception, "Création du projet");
            return;
        }
        // After creation the folder opens like any other, which also records it as a recent
        // project.
        OpenProject(folder);
    }

    [RelayCommand]
    private void CloseProject()
    {
        // The project view model is disposed before it is dropped.
        CurrentProject?.Dispose();
        CurrentProject = null;
    }

    #endregion

    #region Package manager and settings

    [RelayCommand]
    private void OpenPackageManager() => OpenPackageManager(PackageManagerScope.Global, null, null);

    /// <summary>
    /// A request from a project opens a manager scoped to that project's root.
    /// </summary>
    public void Receive(OpenPackageManagerRequestMessage message) =>
        OpenPackageManager(PackageManagerScope.Project, message.ProjectName, message.ProjectRoot);

    private void OpenPackageManager(PackageManagerScope scope, string? projectName, string? projectRoot)
    {
        // One manager per scope: a single global one, and one per project root; for the global
        // scope ProjectRoot is matched against null.
        var existing = Documents.OfType<PackageManagerDocumentViewModel>()
            .FirstOrDefault(d => d.Scope == scope && d.ProjectRoot == (scope == PackageManagerScope.Project ? projectRoot : null));
        if (existing != null)
        {
            CurrentDocument = existing;
            return;
        }

        var document = _services.GetRequiredService<PackageManagerDocumentViewModel>();
        document.Open(scope, projectName, projectRoot);
        AddDocument(document);
    }

    [RelayCommand]
    private void OpenSettings()
    {
        // Settings open as a single tab; a second request only activates it.
        if (Documents.OfType<SettingsDocumentViewModel>().FirstOrDefault() is { } existing)
        {
            CurrentDocument = existing;
            return;
        }

        AddDocument(_services.GetRequiredService<SettingsDocumentViewModel>());
    }

    #endregion

    #region IEditor

    /// <summary>
    /// Scripts get a new list, not the live collection.
    /// </summary>
    IList<IDocument> IEditor.Documents => Documents.Cast<IDocument>().ToList();

    /// <summary>
    /// Indexes straight into Documents, so an out-of-range index throws.
    /// </summary>
    IDocument IEditor.Document(int idx) => Documents[idx];

    /// <summary>Par titre ou par nom de fichier.</summary>
    IDocument IEditor.Document(string name) =>
        Documents.First(d => d.Title == name || string.Equals(d.FileName, name, StringComparison.OrdinalIgnoreCase));

    IDocument? IEditor.CurrentDocument => CurrentDocument;

    IProject? IEditor.CurrentProject => CurrentProject;

    /// <summary>Ferme la fenêtre principale, qui demande d'enregistrer les documents modifiés.</summary>
    [RelayCommand]
    public void Quit() => Application.Current.MainWindow?.Close();

    #endregion
}
