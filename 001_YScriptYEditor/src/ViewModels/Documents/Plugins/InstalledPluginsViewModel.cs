/*
 * Shows the available plugins sorted by title and lets the user uninstall the selected one. Load
 * replaces the whole list from the plugin service. Uninstall is enabled only when the selected
 * plugin's file lies under the user plugins folder and no uninstall is running. After the user
 * confirms, the plugin is removed by name, the selection is cleared, the owning settings document
 * is notified and a status message is set, while errors go to an error dialog.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Services;


namespace YScript.YEditor.ViewModels.Documents.Plugins;


public partial class InstalledPluginsViewModel : ObservableObject {
    private readonly SettingsDocumentViewModel _owner;
    private readonly IPluginService _pluginService;
    private readonly IUserService _userService;
    private readonly IDialogService _dialogService;

    [ObservableProperty] private ObservableCollection<IPlugin> _plugins = [];
    /// <summary>
    /// Changing the selection or the busy flag makes UninstallCommand re-check CanUninstall, so the
    /// button state follows both.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    private IPlugin? _selectedPlugin;

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UninstallCommand))]
    private bool _isBusyWithSelected;


    public InstalledPluginsViewModel(SettingsDocumentViewModel owner, IPluginService pluginService,
                                     IUserService userService, IDialogService dialogService) {

        (_owner, _pluginService, _userService, _dialogService) =
            (owner, pluginService, userService, dialogService);
    }


    public void Load()
        => Plugins = new ObservableCollection<IPlugin>(
            _pluginService.GetAvailablePlugins().OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase));

    /// <summary>
    /// Null is not uninstallable, and neither is a plugin whose path does not start with the user
    /// plugins folder, compared ignoring case.
    /// </summary>
    private bool IsUninstallable(IPlugin? plugin)
        => plugin != null && plugin.FileName.StartsWith(_userService.GetUserPluginsFolder(), StringComparison.OrdinalIgnoreCase);

    private bool CanUninstall() => IsUninstallable(SelectedPlugin) && !IsBusyWithSelected;


    [RelayCommand(CanExecute = nameof(CanUninstall))]
    private async Task UninstallAsync() {
        if (SelectedPlugin == null) return;
        if (!await _dialogService.ConfirmAsync($"Désinstaller '{SelectedPlugin.Title}' ({SelectedPlugin.Version}) ?",
                                               "Désinstaller un plugin")) return;

        // Disables the command while uninstalling, and the finally block clears it even when
        // UninstallPlugin throws.
        IsBusyWithSelected = true;
        try {
            // The name is read before SelectedPlugin is set to null so the status message can
            // still use it.
            var name = SelectedPlugin.Name;
            _pluginService.UninstallPlugin(name);
            SelectedPlugin = null;
            _owner.NotifyPluginsChanged();
            StatusMessage = $"{name} désinstallé — redémarrez YEditor pour finaliser.";
            StatusIsError = false;
        } catch (Exception ex) {
            // On failure the status message and error flag are left as they were.
            await _dialogService.DisplayErrorAsync(ex, "Désinstallation du plugin");
        } finally {
            IsBusyWithSelected = false;
        }
    }
}
