/*
 * Shows the open project's folder as a tree that a FileSystemWatcher keeps in step with the disk,
 * and marks the startup file in it. Runs, debugs or opens that startup file in a terminal, and
 * restores, packs or publishes the project through the pack service. The constructor builds the
 * tree and marks the startup file before the watcher starts raising events. Watcher events are
 * debounced through _refreshCts and merged on the thread that built the view model. Dispose
 * cancels a pending merge and stops the watcher.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using YScript.YEditor.Debugging;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Models;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;
using YScript.YEditor.ViewModels.Messages;

namespace YScript.YEditor.ViewModels;

/// <summary>
/// Le projet ouvert : l'arbre de son dossier (suivi sur disque), son fichier de démarrage, et les
/// commandes d'exécution et de paquet.
/// </summary>
public partial class ProjectViewModel : ObservableObject, IProject, IDisposable
{
    private readonly ProjectContext _context;
    private readonly IProjectService _projectService;
    private readonly IFileService _fileService;
    private readonly IDialogService _dialogService;
    private readonly ITemplateService _templateService;
    private readonly IYPackService _packService;
    private readonly IUserService _userService;
    private readonly ScriptRunViewModel _scriptRunner;
    private readonly DapClientSession _debugSession;
    /// <summary>
    /// Captured at construction so that watcher events, which arrive on other threads, can post
    /// tree merges to the creating thread; when it is null, the merge runs inline on the watcher's
    /// thread.
    /// </summary>
    private readonly SynchronizationContext? _syncContext;
    private readonly FileSystemWatcher _watcher;
    /// <summary>
    /// Token of the pending debounced refresh; each new watcher event cancels the previous one and
    /// replaces it.
    /// </summary>
    private CancellationTokenSource? _refreshCts;

    public ProjectViewModel(ProjectContext context, IProjectService projectService, IFileService fileService,
        IDialogService dialogService, ITemplateService templateService, IYPackService packService,
        IUserService userService, ScriptRunViewModel scriptRunner, DapClientSession debugSession)
    {
        _context = context;
        _projectService = projectService;
        _fileService = fileService;
        _dialogService = dialogService;
        _templateService = templateService;
        _packService = packService;
        _userService = userService;
        _scriptRunner = scriptRunner;
        _debugSession = debugSession;
        _syncContext = SynchronizationContext.Current;

        Root = new ProjectItemViewModel(this, Name, RootPath, true) { IsExpanded = true };
        foreach (var item in ProjectItemViewModel.BuildTree(this, RootPath))
        {
            Root.Children.Add(item);
        }
        // Must follow the tree fill, because MarkStartupFile only walks the items already under
        // Root.
        MarkStartupFile();

        // Only name changes of files and directories are watched, so editing a file's content
        // never triggers a refresh.
        _watcher = new FileSystemWatcher(RootPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
        };
        _watcher.Created += Folder_Changed;
        _watcher.Deleted += Folder_Changed;
        _watcher.Renamed += Folder_Changed;
        // Raising starts only once the tree is built and all three handlers are attached.
        _watcher.EnableRaisingEvents = true;
    }

    public ProjectContext Context => _context;

    /// <summary>
    /// Trimming trailing separators makes a root such as "C:\proj\" give "proj" instead of an empty
    /// name.
    /// </summary>
    public string Name => _context.YPackManifest?.Name
                          ?? Path.GetFileName(RootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    public string RootPath => _context.RootPath;

    /// <summary>
    /// Not cached: each read asks the project service again.
    /// </summary>
    public string? StartupFile => _projectService.ResolveStartupFile(_context);

    /// <summary>The project folder itself, the one node at the top of the explorer.</summary>
    public ProjectItemViewModel Root { get; }

    /// <summary>What the explorer's tree shows: the project folder.</summary>
    public IReadOnlyList<ProjectItemViewModel> Items => [Root];

    /// <summary>
    /// Unlike Items, the interface sees Root's children, not Root itself.
    /// </summary>
    IReadOnlyList<IProjectItem> IProject.RootItems => Root.Children;

    public IEnumerable<string> Files => Directory.EnumerateFiles(RootPath, "*", SearchOption.AllDirectories);

    public IEnumerable<FileTypeDefinition> FileTypes => _fileService.GetFileTypes();

    public bool HasYPack => _context.HasYPack;

    private YPackContext PackContext => YPackContext.ForProject(RootPath);

    #region Tree

    public async Task CreateNewFolderAsync(ProjectItemViewModel parent)
    {
        var name = await _dialogService.AskInputAsync("Nouveau dossier", "Nom du dossier :");
        // A cancelled (null) or blank answer ends the command without a message.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var path = Path.Combine(parent.FullPath, name.Trim());
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception exception)
        {
            await _dialogService.DisplayErrorAsync(exception, "Nouveau dossier");
            return;
        }

        // The item is added after the directory exists; AddItem skips it if the watcher has
        // already merged it.
        AddItem(parent, new ProjectItemViewModel(this, Path.GetFileName(path), path, true));
    }

    /// <summary>
    /// The new file's name gets the type's first extension when it has none; its content comes
    /// from the type's template, and it opens in the editor.
    /// </summary>
    public async Task CreateNewFileAsync(ProjectItemViewModel parent, string fileType)
    {
        var type = _fileService.FindFileType(fileType);
        if (type is null)
        {
            return;
        }

        var name = await _dialogService.AskInputAsync("Nouveau fichier", $"Nom du fichier ({type.Title}) :");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        name = name.Trim();
        // Only a name with no extension gets one: "main" with Extensions "a;b" becomes "main.a";
        // null Extensions appends nothing.
        if (string.IsNullOrEmpty(Path.GetExtension(name)))
        {
            name += type.Extensions?.Split(';', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }

        var path = Path.Combine(parent.FullPath, name);
        try
        {
            // The explicit check turns an existing file into the same error dialog as a failed
            // write.
            if (File.Exists(path))
            {
                throw new IOException($"Le fichier '{name}' existe déjà.");
            }
            _fileService.WriteFile(_templateService.RenderFileTemplate(type.Name, path, Path.GetFileNameWithoutExtension(name)), path);
        }
        catch (Exception exception)
        {
            await _dialogService.DisplayErrorAsync(exception, "Nouveau fichier");
            return;
        }

        AddItem(parent, new ProjectItemViewModel(this, name, path, false));
        // The open request is sent only after the file was written and added to the tree.
        WeakReferenceMessenger.Default.Send(new OpenFileRequestMessage(path));
    }

    /// <summary>The watcher may have added the item already.</summary>
    private static void AddItem(ProjectItemViewModel parent, ProjectItemViewModel item)
    {
        // Paths compare case-insensitively; expanding the parent makes the new item visible.
        if (!parent.Children.Any(c => string.Equals(c.FullPath, item.FullPath, StringComparison.OrdinalIgnoreCase)))
        {
            ProjectItemViewModel.InsertSorted(parent.Children, item);
        }
        parent.IsExpanded = true;
    }

    public void SetStartupFile(ProjectItemViewModel item)
    {
        // The startup file is stored relative to RootPath; MarkStartupFile then compares full
        // paths against what StartupFile resolves.
        _projectService.SetStartupFile(_context, Path.GetRelativePath(RootPath, item.FullPath));
        MarkStartupFile();
        OnPropertyChanged(nameof(StartupFile));
    }

    private void MarkStartupFile()
    {
        // Read once, since each read goes through the project service.
        var startup = StartupFile;
        foreach (var item in Descendants(Root))
        {
            // Every item is reset, so the previous startup file loses its mark; directories are
            // never marked.
            item.IsStartupFile = !item.IsDirectory && string.Equals(item.FullPath, startup, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Pre-order walk that yields each child before its subtree and leaves out the item it starts
    /// from.
    /// </summary>
    private static IEnumerable<ProjectItemViewModel> Descendants(ProjectItemViewModel item) =>
        item.Children.SelectMany(child => Descendants(child).Prepend(child));

    /// <summary>A burst of changes on disk gives one merge, 300 ms after the last, on the UI thread.</summary>
    private async void Folder_Changed(object sender, FileSystemEventArgs e)
    {
        // Events at 0, 100 and 200 ms cancel the two earlier delays, so a single merge runs at
        // about 500 ms.
        _refreshCts?.Cancel();
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        try
        {
            await Task.Delay(300, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        void Refresh()
        {
            // Merges the disk state into the existing children, then marks again so the merged
            // items get the right flag.
            ProjectItemViewModel.MergeTree(this, Root.Children, RootPath);
            MarkStartupFile();
        }

        if (_syncContext is null)
        {
            Refresh();
        }
        else
        {
            _syncContext.Post(_ => Refresh(), null);
        }
    }

    #endregion

    #region Run

    [RelayCommand]
    public void Run()
    {
        // The run task is discarded; StartupFileOrWarn has already shown a message when there is
        // nothing to run.
        if (StartupFileOrWarn() is { } file)
        {
            _ = _scriptRunner.RunScriptAsync(file);
        }
    }

    [RelayCommand]
    public void ExecuteInTerminal()
    {
        if (StartupFileOrWarn() is { } file)
        {
            _scriptRunner.LaunchInTerminal(file);
        }
    }

    [RelayCommand]
    public void Debug()
    {
        if (StartupFileOrWarn() is { } file)
        {
            _ = _debugSession.StartAsync(file);
        }
    }

    private string? StartupFileOrWarn()
    {
        var file = StartupFile;
        // A configured startup file that no longer exists on disk is treated like none.
        if (file is null || !File.Exists(file))
        {
            // The dialog is not awaited, so the command returns at once.
            _ = _dialogService.InfoAsync("Le projet n'a pas de fichier de démarrage existant.", Name);
            return null;
        }
        return file;
    }

    #endregion

    #region Packages

    [RelayCommand]
    private void OpenPackageManager() =>
        WeakReferenceMessenger.Default.Send(new OpenPackageManagerRequestMessage(Name, RootPath));

    [RelayCommand(CanExecute = nameof(HasYPack))]
    private async Task Restore()
    {
        var result = await _packService.EnsureAsync(PackContext);
        if (result.Success)
        {
            // Value lists what was installed; an empty list means every dependency was already
            // present.
            await _dialogService.InfoAsync(result.Value!.Count == 0
                ? "Toutes les dépendances sont installées."
                : "Installé : " + string.Join(", ", result.Value), "Restauration des dépendances");
        }
        else
        {
            await _dialogService.DisplayErrorAsync(new InvalidOperationException(result.Error), "Restauration des dépendances");
        }
    }

    [RelayCommand(CanExecute = nameof(HasYPack))]
    private async Task Pack()
    {
        // A null path means the save dialog was cancelled.
        var zip = _fileService.AskNewArchiveFile("Empaqueter le projet", ArchiveName);
        if (zip is null)
        {
            return;
        }

        var result = await _packService.PackAsync(RootPath, zip, PackContext);
        if (result.Success)
        {
            await _dialogService.InfoAsync($"Paquet créé : {result.Value ?? zip}", "Empaqueter");
        }
        else
        {
            await _dialogService.DisplayErrorAsync(new InvalidOperationException(result.Error), "Empaqueter");
        }
    }

    /// <summary>Packs the project into a temporary archive and publishes it with the settings' token.</summary>
    [RelayCommand(CanExecute = nameof(HasYPack))]
    private async Task Publish()
    {
        // The archive goes to the temp folder under ArchiveName; publishing runs only if packing
        // succeeded, and a packing error is carried on as the publish result.
        var zip = Path.Combine(Path.GetTempPath(), ArchiveName);
        try
        {
            var packed = await _packService.PackAsync(RootPath, zip, PackContext);
            var result = packed.Success
                ? await _packService.PublishAsync(zip, PackContext, token: _userService.LoadSettings().PublishToken)
                : YPackResult<bool>.Fail(packed.Error!);
            if (result.Success)
            {
                await _dialogService.InfoAsync($"{Name} publié.", "Publier");
            }
            else
            {
                await _dialogService.DisplayErrorAsync(new InvalidOperationException(result.Error), "Publier");
            }
        }
        finally
        {
            // Removes the temporary archive whether packing or publishing failed, succeeded or
            // threw; File.Delete does not throw when the file is missing.
            File.Delete(zip);
        }
    }

    /// <summary>
    /// With Name "demo" and no manifest version, this gives "demo-0.0.0.zip".
    /// </summary>
    private string ArchiveName => $"{Name}-{_context.YPackManifest?.Version ?? "0.0.0"}.zip";

    #endregion

    public void Dispose()
    {
        // Cancelling ends a pending Task.Delay in Folder_Changed, so no merge runs after disposal.
        _refreshCts?.Cancel();
        _watcher.Dispose();
    }
}
