/*
 * Unparsed endpoint result: status code, body as text, and headers with each name mapped to all
 * its values.
 */
using System.Collections.Generic;
using System.Net;

namespace Catalog.Communication.Models;

public sealed class RawEndpointResponse
{
    public required HttpStatusCode StatusCode { get; init; }
    public required string Body { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<string>> Headers { get; init; }
}
