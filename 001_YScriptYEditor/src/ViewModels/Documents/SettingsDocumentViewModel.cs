/*
 * Backs the settings document: it reads the stored executable path and publish token once at
 * construction, lets the user edit or browse for them, and writes them back on save. It also owns
 * two plugin view models, passing itself so they can call back, and loads both lists immediately.
 */
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Services;
using YScript.YEditor.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using YScript.YEditor.Services.YPack;
using YScript.YEditor.ViewModels.Documents.Plugins;

namespace YScript.YEditor.ViewModels.Documents;

public partial class SettingsDocumentViewModel : FormDocumentViewModel
{
    private readonly IUserService _userService;
    private readonly IFileService _fileService;

    [ObservableProperty]
    private string _yesExecutablePath;

    [ObservableProperty]
    private string _publishToken;

    [ObservableProperty]
    private string _statusMessage;

    public BrowsePluginsViewModel BrowsePlugins { get; }
    public InstalledPluginsViewModel InstalledPlugins { get; }

    public SettingsDocumentViewModel(IFileService fileService, IDialogService dialogService, IUserService userService, IYPackService packService, IPluginService pluginService)
        : base(fileService, dialogService, "Paramètres")
    {
        _userService = userService;
        _fileService = fileService;

        // Null stored values become empty strings. The fields are set directly, so no change
        // notifications fire during construction.
        var settings = _userService.LoadSettings();
        _yesExecutablePath = settings.YesExecutablePath ?? string.Empty;
        _publishToken = settings.PublishToken ?? string.Empty;

        BrowsePlugins = new BrowsePluginsViewModel(this, packService, pluginService, dialogService);
        InstalledPlugins = new InstalledPluginsViewModel(this, pluginService, userService, dialogService);

        BrowsePlugins.LoadInitial();
        InstalledPlugins.Load();
    }

    public void NotifyPluginsChanged()
    {
        // Only the installed list is reloaded; the browse list keeps its current state.
        InstalledPlugins.Load();
    }

    public override void Dispose()
    {
        BrowsePlugins.Dispose();
        base.Dispose();
    }

    [RelayCommand]
    private void BrowseYesExecutable()
    {
        var path = _fileService.AskOpenFile(title: "Localiser yes.exe", acceptAll: true);
        // A cancelled dialog returns null and leaves the current path unchanged.
        if (path != null)
            YesExecutablePath = path;
    }

    [RelayCommand]
    private void SaveSettings()
    {
        _userService.SaveSettings(new AppSettings
        {
            YesExecutablePath = string.IsNullOrWhiteSpace(YesExecutablePath) ? null : YesExecutablePath.Trim(),
            PublishToken = string.IsNullOrWhiteSpace(PublishToken) ? null : PublishToken.Trim()
        });
        StatusMessage = "Paramètres enregistrés.";
    }
}
