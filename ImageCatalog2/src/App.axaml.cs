using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using Avalonia.Data;
using ImageCatalog_2.AvaloniaViews;

namespace ImageCatalog_2;

public partial class App : Application
{
    public override void Initialize()
    {
        // Loads the compiled XAML for this App, which must run before any styles or resources it
        // declares can be used.
        AvaloniaXamlLoader.Load(this);
        
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Avoid duplicate validations from both Avalonia and the CommunityToolkit. 
            // More info: https://docs.avaloniaui.net/docs/guides/development-guides/data-validation#manage-validationplugins
            DisableAvaloniaDataAnnotationValidation();

            // Nuova interfaccia AvaloniaUI: the window sets its own DataContext (DataModel).
            desktop.MainWindow = Program.ServiceProvider.GetRequiredService<AvaloniaMainWindow>();
        }

        // Called after MainWindow is assigned so the base class sees the window in place.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Reads an appSettings entry of the program's App.config; null when it is absent. Read once
    /// at startup, so a changed setting takes effect only after a restart.
    /// </summary>
    public static string? GetAppSetting(string key) => System.Configuration.ConfigurationManager.AppSettings[key];

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // Removal works on a copied array, because removing while enumerating the live
            // collection would fail.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
