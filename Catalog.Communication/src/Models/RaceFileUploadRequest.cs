/*
 * Input for UploadRaceFileAsync: file name and stream, optional CodFile, Id and content type; the
 * form field name defaults to "fileName".
 */
using System.IO;

namespace Catalog.Communication.Models;

public sealed class RaceFileUploadRequest
{
    public string FormFieldName { get; init; } = "fileName";
    public int? CodFile { get; init; }
    public long? Id { get; init; }
    public required string FileName { get; init; }
    public required Stream FileStream { get; init; }
    public string? ContentType { get; init; }
}
