using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using ImageCatalog_2;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(ImageCatalog.Tests.TestApp))]

namespace ImageCatalog.Tests;

/// <summary>
/// The program's App on Avalonia's headless platform, and the program's own container.
/// </summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static readonly Lazy<IServiceProvider> SharedServices = new(() =>
    {
        // The user's preferences go to a folder of the test run, not the real one.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("imagecatalog-prefs").FullName);
        var services = new ServiceCollection();
        Program.ConfigureServices(services);
        var provider = services.BuildServiceProvider();
        typeof(Program).GetProperty(nameof(Program.ServiceProvider), BindingFlags.Public | BindingFlags.Static)!
            .SetValue(null, provider);
        return provider;
    });

    /// <summary>
    /// The container as Program.Main builds it, set as Program.ServiceProvider.
    /// </summary>
    public static IServiceProvider Services => SharedServices.Value;
}
