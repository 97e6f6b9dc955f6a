/*
 * Names the image to remove by Id and CodImage, with optional TotImgNumber.
 */
namespace Catalog.Communication.Models;

public sealed class RaceImageRemoveRequest
{
    public required long Id { get; init; }
    public required int CodImage { get; init; }
    public int? TotImgNumber { get; init; }
}
