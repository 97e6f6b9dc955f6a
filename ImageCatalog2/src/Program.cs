/*
 * Starts the application either as a headless command-line run or as an Avalonia desktop window,
 * after building one dependency-injection container that both paths share. ConfigureServices
 * registers the services, AutoMapper, the catalog communication client, the main window and
 * logging. Main builds the provider into the static ServiceProvider before choosing a path, so
 * code that reads that property must run after that point. Console logging goes through
 * CustomLoggingFormatter, which writes each entry as a line of local timestamp, upper-case level,
 * category and message, followed by the exception text when there is one.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using AutoMapper;
using Catalog.Communication.DependencyInjection;
using ImageCatalog;
using ImageCatalog_2.Services;
using DalveRio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using System;
using System.Diagnostics;
using System.IO;

namespace ImageCatalog_2
{
    internal static class Program
    {
        /// <summary>
        /// Null until Main builds the container. The private setter means only this class assigns
        /// it, and in this code that happens once, in Main.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }

        /// <summary>
        /// Main calls this only on the desktop path, so a headless run never initialises Avalonia.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
             => AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();

        [STAThread]
        private static int Main(string[] args)
        {
            // Configura la Dependency Injection
            var services = new ServiceCollection();
            // Registration and building happen before the headless check, so the command-line
            // runner gets the same fully built provider as the desktop window.
            ConfigureServices(services);
            ServiceProvider = services.BuildServiceProvider();

            if (CommandLineOperationRunner.IsHeadlessRequest(args))
            {
                // Blocks on the async runner with GetAwaiter().GetResult(), which rethrows the
                // original exception rather than an AggregateException. The runner's integer
                // result becomes the process exit code, and a null args array is replaced by an
                // empty one.
                return CommandLineOperationRunner.RunAsync(ServiceProvider, args ?? Array.Empty<string>()).GetAwaiter().GetResult();
            }
     
            // Returns only when the desktop lifetime ends, after which the exit code is always 0.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args ?? Array.Empty<string>());
     
            return 0;
        }


        internal static void ConfigureServices(ServiceCollection services)
        {
            // Scans the assembly that holds Program for AutoMapper profiles; the configuration
            // lambda adds nothing of its own.
            services.AddAutoMapper(cfg => { }, typeof(Program));

            services.AddTransient<ITestService, TestService>();
            // DataModel is built by the factory below, which pulls these services and others
            // registered further down. Order in the collection does not matter, because resolution
            // happens only when DataModel is requested. IVersionProvider is fetched with
            // GetService, which yields null instead of throwing if it is missing; here it is
            // registered at the end.
            services.AddTransient<ISettingsService, SettingsService>();
            
            // Pipeline: Registra il [Modello]
            services.AddTransient<DataModel>(sp => new DataModel(
                sp.GetRequiredService<ITestService>(),
                sp.GetRequiredService<ISettingsService>(),
                sp.GetRequiredService<ImageCreationService>(),
                sp.GetRequiredService<IAiExtractionService>(),
                sp.GetRequiredService<IImageProcessingCoordinator>(),
                sp.GetRequiredService<PicSettings>(), 
                sp.GetRequiredService<IMapper>(),
                sp.GetRequiredService<ILogger<DataModel>>(),
                sp.GetService<IVersionProvider>(),
                sp.GetRequiredService<PickerPreferenceService>()));

            // AI services
            services.AddTransient<IAiExtractionService, AiExtractionService>();
            services.AddTransient<IImageProcessingCoordinator, ImageProcessingCoordinator>();
            // Registered as a concrete type with no interface, matching how the DataModel factory
            // asks for it.
            services.AddTransient<DalveRio.ImageCreationService>();
            services.AddTransient<DalveRio.IImageCreator, DalveRio.ImageCreatorImageSharp>();
            string userPrefsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ImageCatalog",
                "userprefs.xml");
            services.AddSingleton(new ParametriSetup(userPrefsPath, null));
            // These singletons are shared by every transient DataModel the container creates.
            services.AddSingleton<PickerPreferenceService>();
            services.AddSingleton<PicSettings>();
            services.AddCatalogCommunication(options =>
            {
                // The Uri constructor throws if the setting is null or not a valid absolute
                // address.
                options.BaseUri = new Uri(App.GetAppSetting("StorageApiBaseUrl"));
                options.AdminPageBasePath = "admin/pg_portal";
                options.ReceiveFilePath = "ReceiveFile.abl";
                // Each request gets 30 seconds, with up to two retries starting from a 250 ms base
                // delay.
                options.RequestTimeout = TimeSpan.FromSeconds(30);
                options.RetryCount = 2;
                options.RetryBaseDelay = TimeSpan.FromMilliseconds(250);
            });
            
            services.AddTransient<AvaloniaMainWindow>();
            services.AddSingleton<IVersionProvider, VersionProvider>();
            // Debug and every higher level are logged. The custom formatter extension runs before
            // the plain console registration.
            services.AddLogging(configure =>
            {
                configure.AddCustomFormatter();
                configure.AddConsole(); // => logga i messaggi sulla console
                configure.SetMinimumLevel(LogLevel.Debug);
                
            });
        }
    }

    // Classe statica per l'estensione
    public static class ConsoleLoggerExtensions
    {
        /// <summary>
        /// The formatter name set here must equal the name CustomLoggingFormatter passes to its
        /// base constructor, because the console logger selects its formatter by that name. The
        /// filter sets the AutoMapper license category to LogLevel.None, which silences all of its
        /// messages.
        /// </summary>
        public static ILoggingBuilder AddCustomFormatter(
            this ILoggingBuilder builder)
        {
            return builder.AddConsole(options => options.FormatterName = nameof(CustomLoggingFormatter)).AddConsoleFormatter<CustomLoggingFormatter, ConsoleFormatterOptions>().AddFilter("LuckyPennySoftware.AutoMapper.License", LogLevel.None); //per eliminare errore
        }
    }

    // Classe che gestisce il formato dei messaggi
    public sealed class CustomLoggingFormatter : ConsoleFormatter, IDisposable
    {
        /// <summary>
        /// Subscription returned by OnChange; Dispose releases it so option reloads stop calling
        /// back.
        /// </summary>
        private readonly IDisposable _optionsReloadToken;
        /// <summary>
        /// Replaced on every options reload by ReloadLoggerOptions.
        /// </summary>
        private ConsoleFormatterOptions _formatterOptions;


        public CustomLoggingFormatter(IOptionsMonitor<ConsoleFormatterOptions> options)
            : base(nameof(CustomLoggingFormatter))
        {
            _optionsReloadToken = options.OnChange(ReloadLoggerOptions);
            _formatterOptions = options.CurrentValue;
        }


        private void ReloadLoggerOptions(ConsoleFormatterOptions options) => _formatterOptions = options;

        /// <summary>
        /// Writes one line per entry. For example, a Warning in category MyApp.Sync with message
        /// Retry becomes the local time as yyyy-MM-dd HH:mm:ss.fff, then [WARNING] MyApp.Sync:
        /// Retry.
        /// </summary>
        public override void Write<TState>(
           in LogEntry<TState> logEntry,
           IExternalScopeProvider scopeProvider,
           TextWriter textWriter)
        {
            if (textWriter == null) return;

            var message = logEntry.Formatter?.Invoke(logEntry.State, logEntry.Exception);
            // An entry with no formatter, or one whose formatter returns null, is dropped
            // entirely, exception included.
            if (message == null) return;

            // Takes the local clock at write time, not a time carried by the entry.
            var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

            var level = logEntry.LogLevel.ToString().ToUpperInvariant();

            // A null category is printed as App.
            var category = logEntry.Category ?? "App";

            textWriter.WriteLine($"{timestamp} [{level}] {category}: {message}");
            if (logEntry.Exception != null)
            {
                // Exception.ToString adds the type, message and stack trace on the following
                // lines.
                textWriter.WriteLine(logEntry.Exception.ToString());
            }

        }
        public void Dispose()
        {
            _optionsReloadToken?.Dispose();
        }

    }
}
