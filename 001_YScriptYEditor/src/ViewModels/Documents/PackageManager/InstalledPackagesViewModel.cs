/*
 * Lists the packages installed in the package manager's context and lets the user uninstall or
 * update the selected one. LoadAsync cancels any earlier load and applies its result only if its
 * own token is still live, so the latest call wins. Both commands ask for confirmation, set
 * IsBusy, which disables them while they run, and show a failed result in an error dialog. On
 * success they call the owner's NotifyPackagesChangedAsync and then write a status message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;

namespace YScript.YEditor.ViewModels.Documents.PackageManager;

/// <summary>Sous-composant du gestionnaire de paquets : paquets installés, mise à jour et désinstallation.</summary>
public partial class InstalledPackagesViewModel : ObservableObject, IDisposable
{
    private readonly PackageManagerDocumentViewModel _owner;
    private readonly IYPackService _packService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Token of the load in progress; each LoadAsync replaces it and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    [ObservableProperty] private ObservableCollection<YPackInstalledPackage> _packages = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand), nameof(UpdateCommand))]
    private YPackInstalledPackage? _selectedPackage;

    [ObservableProperty] private bool _isLoading;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UninstallCommand), nameof(UpdateCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;

    public InstalledPackagesViewModel(PackageManagerDocumentViewModel owner, IYPackService packService, IDialogService dialogService)
    {
        _owner = owner;
        _packService = packService;
        _dialogService = dialogService;
    }

    /// <summary>Recharge la liste des paquets installés dans le contexte du gestionnaire.</summary>
    public async Task LoadAsync()
    {
        // Cancelling the previous load tells it that it is stale, so it leaves Packages and
        // IsLoading to this call.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        IsLoading = true;
        try
        {
            var result = await _packService.ListInstalledAsync(_owner.PackContext, null, cts.Token);
            // A newer LoadAsync or Dispose cancelled this load after the list came back, so its
            // result is dropped.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // On failure the list is emptied and the error is shown as the status.
            Packages = new ObservableCollection<YPackInstalledPackage>(result.Success ? result.Value! : []);
            StatusMessage = result.Success ? null : result.Error;
            StatusIsError = !result.Success;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // A cancelled load leaves IsLoading alone because the newer load now owns it.
            if (!cts.IsCancellationRequested)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Both commands need a selection and no command already running; the attributes re-evaluate
    /// this whenever the selection or IsBusy changes.
    /// </summary>
    private bool CanModify() => SelectedPackage != null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task UninstallAsync()
    {
        // Captured before the awaits, so a selection change during the dialog doesn't change which
        // package is acted on.
        var package = SelectedPackage!;
        if (!await _dialogService.ConfirmAsync($"Désinstaller '{package.Name}' ({package.Version}) ?", "Désinstaller un paquet"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _packService.UninstallAsync(package.Name, package.Level, _owner.PackContext);
            if (!result.Success)
            {
                await _dialogService.DisplayErrorAsync(new InvalidOperationException(result.Error), "Désinstallation du paquet");
                return;
            }

            await _owner.NotifyPackagesChangedAsync();
            StatusMessage = $"{package.Name} désinstallé.";
            StatusIsError = false;
        }
        finally
        {
            // Reset in finally so the commands are enabled again even if the call throws.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModify))]
    private async Task UpdateAsync()
    {
        var package = SelectedPackage!;
        if (!await _dialogService.ConfirmAsync($"Mettre à jour '{package.Name}' ({package.Version}) ?", "Mettre à jour un paquet"))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var result = await _packService.UpdateAsync(package.Name, package.Level, _owner.PackContext);
            if (!result.Success)
            {
                await _dialogService.DisplayErrorAsync(new InvalidOperationException(result.Error), "Mise à jour du paquet");
                return;
            }

            await _owner.NotifyPackagesChangedAsync();
            // The result holds the updated package and the previous version; equal versions mean
            // nothing newer was found, e.g. 1.2.0 and 1.2.0 give the "déjà à jour" message.
            var (updated, oldVersion) = result.Value;
            StatusMessage = oldVersion != updated.Version
                ? $"{package.Name} mis à jour : {oldVersion} → {updated.Version}."
                : $"{package.Name} est déjà à jour ({updated.Version}).";
            StatusIsError = false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void Dispose()
    {
        _loadCts?.Cancel();
    }
}
