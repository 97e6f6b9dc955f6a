/*
 * Server answer to a race file upload: status code, body text, and each header with all its
 * values.
 */
using System.Collections.Generic;
using System.Net;

namespace Catalog.Communication.Models;

public sealed class UploadFileResponse
{
    public required HttpStatusCode StatusCode { get; init; }
    public required string Body { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; init; }
}
