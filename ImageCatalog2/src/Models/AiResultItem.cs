/*
 * Pairs a path string with a text result, both defaulting to empty.
 */
namespace ImageCatalog_2.Models;

public class AiResultItem
{
    public string Path { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}
