/*
 * Input for UploadRaceImageAsync: image stream and file name for a given Id and CodImage, plus
 * optional TotImgNumber and content type; the form field name defaults to "imgFile".
 */
using System.IO;

namespace Catalog.Communication.Models;

public sealed class RaceImageUploadRequest
{
    public string FormFieldName { get; init; } = "imgFile";
    public required long Id { get; init; }
    public required int CodImage { get; init; }
    public int? TotImgNumber { get; init; }
    public required string FileName { get; init; }
    public required Stream FileStream { get; init; }
    public string? ContentType { get; init; }
}
