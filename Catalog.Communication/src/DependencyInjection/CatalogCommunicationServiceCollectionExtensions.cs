/*
 * Registers the communication client with dependency injection. It binds and validates
 * CatalogCommunicationOptions and adds one CookieContainer for the whole provider. It then
 * registers IRaceUploadCommunicationClient as transient, building each instance around a new
 * HttpClient whose handler stores cookies in that shared container.
 */
using Catalog.Communication.Abstractions;
using Catalog.Communication.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using System;
using System.Net.Http;

namespace Catalog.Communication.DependencyInjection;

public static class CatalogCommunicationServiceCollectionExtensions
{
    public static IServiceCollection AddCatalogCommunication(
        this IServiceCollection services,
        Action<CatalogCommunicationOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        // Checks run when the options value is first read, which happens on the first resolve of
        // the client, and then throw OptionsValidationException. RetryCount is accepted from 0 to
        // 10 inclusive.
        services
            .AddOptions<CatalogCommunicationOptions>()
            .Configure(configure)
            .Validate(o => o.BaseUri != null, "CatalogCommunicationOptions.BaseUri is required.")
            .Validate(o => !string.IsNullOrWhiteSpace(o.AdminPageBasePath), "AdminPageBasePath is required.")
            .Validate(o => !string.IsNullOrWhiteSpace(o.ReceiveFilePath), "ReceiveFilePath is required.")
            .Validate(o => o.RequestTimeout > TimeSpan.Zero, "RequestTimeout must be greater than zero.")
            .Validate(o => o.RetryCount >= 0 && o.RetryCount <= 10, "RetryCount must be between 0 and 10.")
            .Validate(o => o.RetryBaseDelay > TimeSpan.Zero, "RetryBaseDelay must be greater than zero.");

        // TryAdd keeps any container registered earlier, and the singleton lets cookies set during
        // one client's session reach every later instance.
        services.TryAddSingleton<System.Net.CookieContainer>();

        services.AddTransient<IRaceUploadCommunicationClient>(sp =>
        {
            var options = sp.GetRequiredService<IOptions<CatalogCommunicationOptions>>().Value;
            // Falls back to a no-op logger when logging is not registered.
            var logger = sp.GetService<ILogger<RaceUploadCommunicationClient>>() ?? NullLogger<RaceUploadCommunicationClient>.Instance;
            var cookieContainer = sp.GetRequiredService<System.Net.CookieContainer>();

            var handler = new HttpClientHandler
            {
                UseCookies = true,
                CookieContainer = cookieContainer,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip
                                       | System.Net.DecompressionMethods.Deflate
                                       | System.Net.DecompressionMethods.Brotli
            };

            // disposeHandler true ties the handler's lifetime to this HttpClient; the shared
            // cookie container is not disposed with it. Each resolve creates a new handler and its
            // own connection pool.
            var httpClient = new HttpClient(handler, disposeHandler: true)
            {
                BaseAddress = options.BaseUri,
                Timeout = options.RequestTimeout
            };

            // Hands over IOptions itself, not the value read above.
            return new RaceUploadCommunicationClient(httpClient, sp.GetRequiredService<IOptions<CatalogCommunicationOptions>>(), logger);
        });

        return services;
    }
}
