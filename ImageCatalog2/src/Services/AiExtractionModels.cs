/*
 * Plain data shapes for an extraction run: an init-only request naming the folder, recursion,
 * workload level and preview, plus immutable summary and progress records.
 */
using Avalonia.Media.Imaging;

namespace ImageCatalog_2.Services;

public sealed class AiExtractionRunRequest
{
	public required string FolderPath { get; init; }
	public required bool Recursive { get; init; }
	public required int WorkloadLevel { get; init; }
	/// <summary>
	/// Required yet nullable: callers must set it, but may set it to null.
	/// </summary>
	public required Bitmap? PreviewBitmap { get; init; }
}

public sealed record AiExtractionRunSummary(
	int TotalFiles,
	int ProcessedFiles,
	int FailedFiles,
	double AverageImagesPerSecond,
	int WorkloadLevel,
	int WorkerCount,
	bool UseGpu);

public sealed record AiExtractionProgressUpdate(
	int TotalFiles,
	int ProcessedFiles,
	double PercentComplete,
	double AverageImagesPerSecond,
	int WorkloadLevel,
	int WorkerCount,
	bool UseGpu);
