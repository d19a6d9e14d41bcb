/*
 * Edits the source list of the package manager's context locally and writes it back only on save.
 * LoadAsync fills Sources from ypack. Add and Remove change only the local rows. SaveAsync filters
 * and trims the rows, sends them in one SetSourcesAsync call, sets SourcesChanged and asks the
 * host to close; Cancel closes without saving, leaving SourcesChanged false.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Services;
using YScript.YEditor.Services.YPack;

namespace YScript.YEditor.ViewModels.Documents.PackageManager;

/// <summary>
/// Dialogue « Gérer les sources » : la liste des sources du contexte du gestionnaire, chacune
/// avec son jeton éventuel, enregistrée d'un bloc.
/// </summary>
public partial class ManageSourcesDialogViewModel : ObservableObject, ICustomDialogContent
{
    private readonly IYPackService _packService;
    private readonly PackageManagerDocumentViewModel _owner;

    public ManageSourcesDialogViewModel(IYPackService packService, PackageManagerDocumentViewModel owner)
    {
        _packService = packService;
        _owner = owner;
    }

    /// <summary>
    /// Raised by a successful save and by Cancel; the host dialog closes on it.
    /// </summary>
    public event Action? CloseRequested;

    public ObservableCollection<SourceRow> Sources { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveCommand))]
    private SourceRow? _selectedSource;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _newUrl = string.Empty;

    [ObservableProperty]
    private string? _newToken;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>True only once the sources have been saved.</summary>
    public bool SourcesChanged { get; private set; }

    public async Task LoadAsync()
    {
        var result = await _packService.GetSourcesAsync(_owner.PackContext);
        // Rows are cleared before the result is checked, so a failed load shows an empty list with
        // the error.
        Sources.Clear();
        if (!result.Success)
        {
            ErrorMessage = result.Error;
            return;
        }

        foreach (var source in result.Value!)
        {
            Sources.Add(new SourceRow(source.Url, source.Token));
        }
    }

    private bool CanAdd() => !string.IsNullOrWhiteSpace(NewUrl);

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        // The address and token are trimmed and a blank token becomes null; the inputs are then
        // emptied for the next entry.
        var row = new SourceRow(NewUrl.Trim(), string.IsNullOrWhiteSpace(NewToken) ? null : NewToken.Trim());
        Sources.Add(row);
        SelectedSource = row;
        NewUrl = string.Empty;
        NewToken = null;
    }

    private bool CanRemove() => SelectedSource != null;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void Remove()
    {
        Sources.Remove(SelectedSource!);
        SelectedSource = null;
    }

    /// <summary>Rows with a blank address are left out; a blank token counts as none.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Blank addresses are dropped and addresses trimmed; a token is kept, trimmed, only when
        // the row's HasToken is true.
        var entries = Sources
            .Where(row => !string.IsNullOrWhiteSpace(row.Url))
            .Select(row => new YPackSourceEntry(row.Url.Trim(), row.HasToken ? row.Token!.Trim() : null))
            .ToList();
        var result = await _packService.SetSourcesAsync(entries, _owner.PackContext);
        // On failure the dialog stays open with the error, and SourcesChanged stays false.
        if (!result.Success)
        {
            ErrorMessage = result.Error;
            return;
        }

        SourcesChanged = true;
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke();
    }
}
