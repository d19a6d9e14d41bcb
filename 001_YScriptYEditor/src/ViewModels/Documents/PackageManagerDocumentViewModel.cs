/*
 * Hosts the YPack package manager as a form document, scoped either globally or to one project,
 * with a browse view and an installed view that share the same pack service and dialog service.
 * Open sets the scope and title and starts loading both views. The views report install changes
 * through NotifyPackagesChangedAsync, which brings both up to date. The sources dialog causes a
 * reload of browse sources only when it reports a change.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Documents;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;
using YScript.YEditor.ViewModels.Documents.PackageManager;

namespace YScript.YEditor.ViewModels.Documents;

/// <summary>
/// Document du gestionnaire de paquets YPack, en portée globale ou en portée propre à
/// un projet. Cumule les deux sous-modes du gestionnaire (parcourir/installés).
/// </summary>
public partial class PackageManagerDocumentViewModel : FormDocumentViewModel
{
    private readonly IDialogService _dialogService;

    public IYPackService PackService { get; }

    public PackageManagerScope Scope { get; private set; }

    public string? ProjectRoot { get; private set; }

    /// <summary>
    /// Rebuilt on each access. It is a project context only when the scope is Project and a root
    /// was given, so a project scope with a null root falls back to the global context.
    /// </summary>
    public YPackContext PackContext => this.Scope == PackageManagerScope.Project && this.ProjectRoot != null
        ? YPackContext.ForProject(this.ProjectRoot)
        : YPackContext.Global;

    public BrowsePackagesViewModel Browse { get; }

    public InstalledPackagesViewModel Installed { get; }

    public PackageManagerDocumentViewModel(IFileService fileService, IDialogService dialogService, IYPackService packService)
        : base(fileService, dialogService, "Gestionnaire de paquets")
    {
        this._dialogService = dialogService;
        this.PackService = packService;
        this.Browse = new BrowsePackagesViewModel(this, packService, dialogService);
        this.Installed = new InstalledPackagesViewModel(this, packService, dialogService);
    }

    public void Open(PackageManagerScope scope, string? projectName = null, string? projectRoot = null)
    {
        this.Scope = scope;
        // The root is dropped for the global scope, so ProjectRoot is null whenever the scope is
        // global.
        this.ProjectRoot = scope == PackageManagerScope.Project ? projectRoot : null;
        this.Title = scope == PackageManagerScope.Project && !string.IsNullOrEmpty(projectName)
            ? $"Gestionnaire de paquets ({projectName})"
            : "Gestionnaire de paquets";
        // Neither load is awaited, so Open returns before sources and installed packages have
        // loaded.
        this.Browse.LoadSourcesAsync();
        this.Installed.LoadAsync();
    }

    /// <summary>
    /// Appelé (spécifique à ce type de document) par le sous-ViewModel Parcourir/Installés
    /// après toute modification du jeu de paquets installé.
    /// </summary>
    public async Task NotifyPackagesChangedAsync()
    {
        this.Browse.RefreshSelectedInstallStatus();
        await this.Installed.LoadAsync();
    }

    [RelayCommand]
    private async Task ManageSourcesAsync()
    {
        ManageSourcesDialogView view = new();
        ManageSourcesDialogViewModel vm = new(this.PackService, this);
        view.DataContext = vm;
        // Sources are loaded before the dialog is shown, so it opens already filled.
        await vm.LoadAsync();
        await this._dialogService.ShowCustomDialogAsync("Gérer les sources", view);
        if (vm.SourcesChanged)
        {
            this.Browse.LoadSourcesAsync();
        }
    }

    public override void Dispose()
    {
        this.Browse.Dispose();
        this.Installed.Dispose();
        base.Dispose();
    }
}
