/*
 * Holds one face-matcher result row whose values are fixed once initialised, plus a formatted
 * score for display.
 */
namespace ImageCatalog_2.Models;

public sealed class FaceMatcherResultItem
{
    public string PhotoId { get; init; } = string.Empty;

    public double? Score { get; init; }

    /// <summary>
    /// Shows at most three decimals and drops trailing zeros, so 0.48213 shows as "0.482" and 0.5
    /// as "0.5"; a null score shows as an empty string.
    /// </summary>
    public string ScoreDisplay => Score.HasValue ? Score.Value.ToString("0.###") : string.Empty;

    public int CandidateCount { get; init; }

    public string ResolvedImagePath { get; init; } = string.Empty;

    public string RawRow { get; init; } = string.Empty;

    public string DebugSummary { get; init; } = string.Empty;

    public string SearchImagePath { get; init; } = string.Empty;

    public string CsvPath { get; init; } = string.Empty;

    public string LogPath { get; init; } = string.Empty;
}
