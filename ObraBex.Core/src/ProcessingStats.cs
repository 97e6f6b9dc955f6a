/*
 * Immutable record with value equality, holding two file counts and an images-per-second rate.
 */
namespace ObraBex.Core;

public record ProcessingStats(int TotalFiles, int ProcessedFiles, double ImagesPerSecond);
