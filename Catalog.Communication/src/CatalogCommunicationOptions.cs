/*
 * Holds catalog connection settings: a required base URI, plus defaulted paths, a 30-second
 * request timeout, two retries and a 250 ms base retry delay.
 */
using System;

namespace Catalog.Communication;

public sealed class CatalogCommunicationOptions
{
    /// <summary>
    /// The required modifier makes object initializers set this, so there is no default address.
    /// </summary>
    public required Uri BaseUri { get; set; }

    public string AdminPageBasePath { get; set; } = "admin/pg";

    public string ReceiveFilePath { get; set; } = "ReceiveFile.abl";

    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public int RetryCount { get; set; } = 2;

    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromMilliseconds(250);
}
