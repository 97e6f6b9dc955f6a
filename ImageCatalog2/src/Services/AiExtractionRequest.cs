/*
 * Immutable settings for one extraction run, filled with object initializers and passed to the
 * service's RunAsync.
 */
namespace ImageCatalog_2.Services;

public sealed class AiExtractionRequest
{
    public required string SearchRoot { get; init; }

    public required bool Recursive { get; init; }

    public bool IncludeThumbnails { get; init; }

    public required string ModelsFolderPath { get; init; }

    public bool UseGpu { get; init; }

    public int WorkloadLevel { get; init; } = 3;

    public string CsvOutputPath { get; init; } = string.Empty;
}
