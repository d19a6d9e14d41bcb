/*
 * Drives a package-browsing panel. It loads the configured sources, runs debounced, cancellable
 * searches through the pack service, and for the selected result fetches install status and
 * documentation in parallel, then renders that documentation to HTML. Searches and detail loads
 * each keep a CancellationTokenSource that is cancelled when a newer request starts, so a
 * superseded request stops before writing its results. The owner supplies the pack context and is
 * notified after an install. LoadSourcesAsync fills the source list and triggers the first search.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;

namespace YScript.YEditor.ViewModels.Documents.PackageManager;

/// <summary>Sous-composant du gestionnaire de paquets YPack : recherche de paquets et consultation de leur documentation.</summary>
public partial class BrowsePackagesViewModel : ObservableObject, IDisposable
{
    private readonly PackageManagerDocumentViewModel _owner;
    private readonly IYPackService _packService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Replaced on every StartSearch call. SearchAsync checks its token before writing Results or
    /// the status.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _detailsCts;

    public IReadOnlyList<YPackInstallLevel> InstallLevels { get; } = Enum.GetValues<YPackInstallLevel>();

    [ObservableProperty] private string _searchQuery = string.Empty;
    /// <summary>
    /// Always starts with AllSourcesOption, and LoadSourcesAsync rebuilds it with that entry first.
    /// </summary>
    [ObservableProperty] private ObservableCollection<YPackSourceOption> _sourceOptions = new() { AllSourcesOption };
    [ObservableProperty] private YPackSourceOption _selectedSourceOption = AllSourcesOption;
    [ObservableProperty] private ObservableCollection<YPackPackageSummary> _results = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private YPackPackageSummary? _selectedResult;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelSearchCommand))]
    private bool _isSearching;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;

    [ObservableProperty] private YPackInstallLevel _selectedLevel = YPackInstallLevel.User;
    [ObservableProperty] private string? _detailsDocumentation;
    [ObservableProperty] private string? _detailsHtml;
    [ObservableProperty] private bool _isLoadingDetails;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _isSelectedInstalled;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
    private bool _isInstalling;

    /// <summary>
    /// Its Url is null and is passed unchanged as the source argument to SearchAsync and
    /// InstallAsync.
    /// </summary>
    public static YPackSourceOption AllSourcesOption { get; } = new(null, "Toutes les sources");

    public BrowsePackagesViewModel(PackageManagerDocumentViewModel owner, IYPackService packService, IDialogService dialogService)
    {
        _owner = owner;
        _packService = packService;
        _dialogService = dialogService;
    }

    /// <summary>Charge la liste des sources configurées et lance la recherche par défaut.</summary>
    public async Task LoadSourcesAsync()
    {
        var result = await _packService.GetSourcesAsync(_owner.PackContext);

        // The all-sources entry is kept even when loading fails, so the selector is never empty.
        // Each source uses its URL as both value and label.
        var options = new ObservableCollection<YPackSourceOption> { AllSourcesOption };
        if (result.Success)
        {
            foreach (var source in result.Value!)
            {
                options.Add(new YPackSourceOption(source.Url, source.Url));
            }
        }
        else
        {
            StatusMessage = result.Error;
            StatusIsError = true;
        }

        SourceOptions = options;
        // If the selection was already AllSourcesOption, no change notification fires. The
        // explicit StartSearch below makes sure a search still runs.
        SelectedSourceOption = AllSourcesOption;
        StartSearch(TimeSpan.Zero);
    }

    /// <summary>
    /// Each keystroke cancels the pending delay, so a search runs only after 400 ms without further
    /// typing.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => StartSearch(TimeSpan.FromMilliseconds(400));

    partial void OnSelectedSourceOptionChanged(YPackSourceOption value) => StartSearch(TimeSpan.Zero);

    /// <summary>Annule toute recherche en cours et en planifie une nouvelle (avec un délai éventuel).</summary>
    private async void StartSearch(TimeSpan delay)
    {
        // Cancelling the previous source stops its pending delay as well as any search already in
        // flight on its token.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;

        try
        {
            await Task.Delay(delay, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The delay can complete just as a newer call cancels this token. This check drops the
        // stale run in that case.
        if (!cts.IsCancellationRequested)
        {
            await SearchAsync(cts.Token);
        }
    }

    private async Task SearchAsync(CancellationToken cancellation)
    {
        IsSearching = true;
        try
        {
            var result = await _packService.SearchAsync(SearchQuery, _owner.PackContext, SelectedSourceOption.Url, cancellation);
            // A cancelled request leaves Results and the status untouched.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }
            if (!result.Success)
            {
                // On total failure the list is cleared rather than left showing the previous
                // query's packages.
                Results = new ObservableCollection<YPackPackageSummary>();
                StatusMessage = result.Error;
                StatusIsError = true;
                return;
            }

            Results = new ObservableCollection<YPackPackageSummary>(result.Value!.Packages);

            // Packages from sources that answered are still shown, while per-source errors are
            // joined. For example, two failing sources give "a : x ; b : y".
            var hasSourceErrors = result.Value.Errors.Count > 0;
            StatusMessage = hasSourceErrors
                ? string.Join(" ; ", result.Value.Errors.Select(e => $"{e.Source} : {e.Message}"))
                : null;
            StatusIsError = hasSourceErrors;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // When cancelled, a newer search or CancelSearch owns IsSearching. Clearing it here
            // would hide the newer search's busy state.
            if (!cancellation.IsCancellationRequested)
            {
                IsSearching = false;
            }
        }
    }

    /// <summary>
    /// Enabled only while IsSearching is true. It is refreshed through NotifyCanExecuteChangedFor
    /// on that field.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSearching))]
    private void CancelSearch()
    {
        _searchCts?.Cancel();
        IsSearching = false;
        StatusMessage = "Recherche annulée.";
        StatusIsError = false;
    }

    /// <summary>Appelé quand un paquet a été installé ou désinstallé ailleurs (autre sous-composant).</summary>
    public void RefreshSelectedInstallStatus()
    {
        // Reloading details re-queries install status for the current selection and level.
        StartLoadDetails();
    }

    partial void OnSelectedResultChanged(YPackPackageSummary? value) => StartLoadDetails();

    partial void OnSelectedLevelChanged(YPackInstallLevel value) => StartLoadDetails();

    partial void OnDetailsDocumentationChanged(string? value)
    {
        // Every documentation change, including a reset to null, regenerates or clears the HTML.
        DetailsHtml = value is { } raw ? MarkdownHtmlRenderer.RenderPage(raw) : null;
    }

    private async void StartLoadDetails()
    {
        _detailsCts?.Cancel();
        var cts = new CancellationTokenSource();
        _detailsCts = cts;

        // Clearing first keeps stale details off screen during the load, and leaves them empty
        // when nothing is selected.
        DetailsDocumentation = null;
        IsSelectedInstalled = false;

        var selected = SelectedResult;
        if (selected == null)
        {
            return;
        }

        IsLoadingDetails = true;
        try
        {
            // Install status is checked at SelectedLevel, while documentation is fetched with no
            // level. Both requests run concurrently and share the token.
            var infoTask = _packService.GetInfoAsync(selected.Name, _owner.PackContext, SelectedLevel, cts.Token);
            var docTask = _packService.GetDocAsync(selected.Name, _owner.PackContext, level: null, cts.Token);
            await Task.WhenAll(infoTask, docTask);

            if (cts.IsCancellationRequested)
            {
                return;
            }

            // A successful info lookup sets the installed flag, which disables Install through
            // CanInstall.
            IsSelectedInstalled = infoTask.Result.Success;
            // A failed documentation fetch puts the error text in place of the documentation, so
            // it is still rendered as a page.
            DetailsDocumentation = docTask.Result.Success ? docTask.Result.Value : $"(documentation indisponible : {docTask.Result.Error})";
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (!cts.IsCancellationRequested)
            {
                IsLoadingDetails = false;
            }
        }
    }

    private bool CanInstall() => SelectedResult != null && !IsSelectedInstalled && !IsInstalling;

    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        if (SelectedResult == null)
        {
            return;
        }

        IsInstalling = true;
        try
        {
            // Uses the version from the search summary and the currently selected source. Under
            // "all sources", that source URL is null.
            var result = await _packService.InstallAsync(SelectedResult.Name, SelectedResult.Version, SelectedLevel, _owner.PackContext, SelectedSourceOption.Url);
            if (!result.Success)
            {
                // Failures go to a dialog instead of the status line. IsSelectedInstalled stays
                // false, so Install remains enabled.
                await _dialogService.DisplayErrorAsync(new InvalidOperationException(result.Error), "Installation du paquet");
                return;
            }

            IsSelectedInstalled = true;
            // Awaited before the status message is set, letting the owner update other
            // sub-components first.
            await _owner.NotifyPackagesChangedAsync();
            StatusMessage = $"{result.Value!.Name} {result.Value.Version} installé.";
            StatusIsError = false;
        }
        finally
        {
            // Runs on success, failure or exception, and re-evaluates InstallCommand through
            // NotifyCanExecuteChangedFor.
            IsInstalling = false;
        }
    }

    public void Dispose()
    {
        // Stops any pending search delay, search request and detail load.
        _searchCts?.Cancel();
        _detailsCts?.Cancel();
    }
}
