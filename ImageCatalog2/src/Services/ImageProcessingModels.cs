/*
 * Request, per-image update and result types passed through ImageProcessingCoordinator; the result
 * holds the final speed text.
 */
using DalveRio;

namespace ImageCatalog_2.Services;

public sealed class ImageProcessingRunRequest
{
	public required ImageCreationService.Options Options { get; init; }
}

public readonly record struct ImageProcessedUpdate(string Status, int Total, int Processed);

public sealed class ImageProcessingRunResult
{
	public required string FinalSpeedCounter { get; init; }
}
