/*
 * Searches the global package sources for plugins, shows documentation for the selected package,
 * and installs that package. Changing the query restarts a search after a 400 ms pause, and
 * changing the selection restarts a documentation load. Each restart cancels the one before it
 * through its own token source, so only the newest request updates the bound properties. A
 * successful install tells the owning settings document that the plugins changed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;

namespace YScript.YEditor.ViewModels.Documents.Plugins
{
    /// <summary>
    /// Browse tab : search plugins across all <see cref="YPackContext.Global"/> sources,
    /// display package details, and install the selected one.
    /// </summary>
    public partial class BrowsePluginsViewModel : ObservableObject, IDisposable
    {
        private readonly SettingsDocumentViewModel _owner;
        private readonly IYPackService _packService;
        private readonly IPluginService _pluginService;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Each field holds the source of the newest search or details load. A newer call cancels
        /// it and replaces it, which is how older async results learn they are stale.
        /// </summary>
        private CancellationTokenSource? _searchCts;
        private CancellationTokenSource? _detailsCts;

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        [ObservableProperty]
        private ObservableCollection<YPackPackageSummary> _results = new ObservableCollection<YPackPackageSummary>();

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
        private YPackPackageSummary? _selectedResult;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(CancelSearchCommand))]
        private bool _isSearching;
        [ObservableProperty]
        private string? _statusMessage;
        [ObservableProperty]
        private bool _statusIsError;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
        private bool _isSelectedInstalled;
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(InstallCommand))]
        private bool _isInstalling;

        [ObservableProperty] private string? _detailsDocumentation;
        [ObservableProperty] private string? _detailsHtml;
        [ObservableProperty] private bool _isLoadingDetails;

        public BrowsePluginsViewModel(SettingsDocumentViewModel owner, IYPackService packService,
                                      IPluginService pluginService, IDialogService dialogService)
        {
            _owner = owner;
            _packService = packService;
            _pluginService = pluginService;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Typing "abc" quickly makes three calls. The first two are cancelled while they wait, so
        /// only the "abc" query reaches the service.
        /// </summary>
        partial void OnSearchQueryChanged(string value) => StartSearch(TimeSpan.FromMilliseconds(400));

        partial void OnSelectedResultChanged(YPackPackageSummary? value)
        {
            // Installed means a plugin from the plugin service has the same name. Version is not
            // compared, so any installed version disables Install.
            IsSelectedInstalled = value is not null && _pluginService.GetAvailablePlugins().Any(p => p.Name == value.Name);
            StartLoadDetails();
        }

        private async void StartLoadDetails()
        {
            _detailsCts?.Cancel();
            var cts = new CancellationTokenSource();
            _detailsCts = cts;
            // Old documentation is cleared at once so it never shows under a newly selected
            // package while the new one loads.
            DetailsDocumentation = null;

            var selected = SelectedResult;
            if (selected is null)
            {
                IsLoadingDetails = false;
                return;
            }

            // The loading flag is reset only by a load that was not superseded, because a newer
            // load owns the flag and has already set it.
            IsLoadingDetails = true;
            try
            {
                var doc = await _packService.GetPluginDocAsync(selected.Name, YPackContext.Global, selected.Source, cts.Token);
                // A newer selection has taken over, so this result is dropped.
                if (cts.IsCancellationRequested) return;
                DetailsDocumentation = doc.Success ? doc.Value : "(documentation indisponible : " + doc.Error + ")";
            }
            catch (OperationCanceledException) { }
            finally { if (!cts.IsCancellationRequested) IsLoadingDetails = false; }
        }

        /// <summary>
        /// The HTML follows the Markdown, and a null documentation clears the rendered page too.
        /// </summary>
        partial void OnDetailsDocumentationChanged(string? value)
            => DetailsHtml = value is not null ? MarkdownHtmlRenderer.RenderPage(value) : null;

        /// <summary>
        /// A zero delay starts the first search right away, with the current query.
        /// </summary>
        public void LoadInitial() => StartSearch(TimeSpan.Zero);

        private async void StartSearch(TimeSpan delay)
        {
            _searchCts?.Cancel();
            var cts = new CancellationTokenSource();
            _searchCts = cts;

            // A cancelled wait means a newer keystroke restarted the search, so this one stops
            // before querying.
            try { await Task.Delay(delay, cts.Token); }
            catch (OperationCanceledException) { return; }
            if (cts.IsCancellationRequested) return;

            await SearchAsync(cts.Token);
        }

        private async Task SearchAsync(CancellationToken cancellation)
        {
            // The finally block resets the flag only for a search that was not cancelled.
            // Otherwise a stale search would hide the busy state of the current one.
            IsSearching = true;
            try
            {
                var result = await _packService.SearchPluginsAsync(SearchQuery, YPackContext.Global, null, cancellation);
                if (cancellation.IsCancellationRequested) return;

                if (!result.Success)
                {
                    // A failed search empties the list so no results from an earlier query stay on
                    // screen.
                    Results = new ObservableCollection<YPackPackageSummary>();
                    StatusMessage = result.Error!;
                    StatusIsError = true;
                    return;
                }

                Results = new ObservableCollection<YPackPackageSummary>(result.Value!.Packages);
                // Some sources can fail while others answer: the packages found are still listed
                // and each failure is joined into the status, for example "srcA : timeout ; srcB :
                // not found".
                var hasErrors = result.Value.Errors.Count > 0;
                StatusMessage = hasErrors
                    ? string.Join(" ; ", result.Value.Errors.Select(e => e.Source + " : " + e.Message))
                    : null;
                StatusIsError = hasErrors;
            }
            catch (OperationCanceledException) { }
            finally { if (!cancellation.IsCancellationRequested) IsSearching = false; }
        }

        [RelayCommand(CanExecute = nameof(IsSearching))]
        private void CancelSearch()
        {
            // The flag is cleared here because the cancelled search's finally block skips
            // resetting it.
            _searchCts?.Cancel();
            IsSearching = false;
            StatusMessage = "Recherche annulée.";
            StatusIsError = false;
        }

        /// <summary>
        /// The three inputs are the observable properties that raise InstallCommand's can-execute
        /// change.
        /// </summary>
        private bool CanInstall() => SelectedResult is not null && !IsSelectedInstalled && !IsInstalling;

        [RelayCommand(CanExecute = nameof(CanInstall))]
        private async Task InstallAsync()
        {
            var selected = SelectedResult;
            if (selected is null) return;
            IsInstalling = true;
            try
            {
                await _pluginService.InstallPluginAsync(selected.Name, selected.Version, selected.Source);
                // The selection may have changed during the install, so the installed flag is set
                // only if the same package is still selected.
                if (SelectedResult == selected) IsSelectedInstalled = true;
                _owner.NotifyPluginsChanged();
                StatusMessage = selected.Name + " " + selected.Version + " installé — redémarrez YEditor pour l'activer.";
                StatusIsError = false;
            }
            catch (Exception ex)
            {
                // A failure is shown in a dialog, and the status message stays as it was.
                await _dialogService.DisplayErrorAsync(ex, "Installation du plugin");
            }
            finally
            {
                IsInstalling = false;
            }
        }

        public void Dispose()
        {
            // Cancelling both sources stops any pending search or load from writing to a disposed
            // view model.
            _searchCts?.Cancel();
            _detailsCts?.Cancel();
        }
    }
}
