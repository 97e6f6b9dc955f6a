/*
 * Immutable record pairing a file name and path with text.
 */
namespace ObraBex.Core;

public record ImageResult(
    string FileName,
    string Text,
    string FilePath
);
