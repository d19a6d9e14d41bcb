/*
 * Builds the application's dependency-injection container before WPF loads App.xaml, registering
 * core services and long-lived view models as singletons and document view models as transient.
 * Other code can resolve services through the static Current accessor and its Services property.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using YScript.YEditor.AvalonEditor;
using YScript.YEditor.Services;
using YScript.YEditor.ViewModels;
using YScript.YEditor.ViewModels.Documents;
using YScript.YEditor.Debugging;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Services.YPack;

namespace YScript.YEditor;

public partial class App : Application
{
    /// <summary>
    /// The cast throws InvalidCastException if the running Application is not this App type.
    /// </summary>
    public static App Current => (App)Application.Current;

    /// <summary>
    /// Application-level service container.
    /// </summary>
    public IServiceProvider Services { get; }

    public App()
    {
        // Set before InitializeComponent, so Services is already available while App.xaml is being
        // loaded.
        Services = BuildServices();
        InitializeComponent();
    }

    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();

        // ── Core services ──
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IFileService, FileService>();
        services.AddSingleton<IUserService, UserService>();
        services.AddSingleton<IYScriptService, YScriptService>();
        services.AddSingleton<IPluginService, PluginService>();
        services.AddSingleton<IAvalonEditService, AvalonEditService>();
        services.AddSingleton<BreakpointService>();
        services.AddSingleton<WatchService>();
        services.AddSingleton<ITemplateService, TemplateService>();
        services.AddSingleton<IProjectService, ProjectService>();
        services.AddSingleton<IYPackService, YPackService>();

        // ── Singleton ViewModels ──
        services.AddSingleton<MainWindowViewModel>();
        // The factory returns the same MainWindowViewModel singleton for IEditor; a plain type
        // mapping would create a second, separate instance.
        services.AddSingleton<IEditor>(provider => provider.GetRequiredService<MainWindowViewModel>());
        services.AddSingleton<ScriptEngineConsoleViewModel>();
        services.AddSingleton<ScriptRunViewModel>();
        services.AddSingleton<DecompilerViewModel>();
        services.AddSingleton<DapClientSession>();

        // ── Transient document VMs (one per tab) ──
        services.AddTransient<TextDocumentViewModel>();
        services.AddTransient<ScriptDocumentViewModel>();
        services.AddTransient<XmlDocumentViewModel>();
        services.AddTransient<JsonDocumentViewModel>();
        services.AddTransient<MarkdownDocumentViewModel>();
        services.AddTransient<PackageManagerDocumentViewModel>();
        services.AddTransient<SettingsDocumentViewModel>();

        // Singletons are created lazily on first resolve and live as long as this provider.
        return services.BuildServiceProvider();
    }
}
