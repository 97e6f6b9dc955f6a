/*
 * Result of a thumbnail or original download: status, raw body bytes, headers, and optional
 * content type and file name.
 */
using System.Collections.Generic;
using System.Net;

namespace Catalog.Communication.Models;

public sealed class MediaFileResponse
{
    public required HttpStatusCode StatusCode { get; init; }
    public required byte[] Content { get; init; }
    public string ContentType { get; init; }
    public string? FileName { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; init; }
}
