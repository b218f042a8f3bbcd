/*
 * Holds the outcome of a file export; it counts as successful only when Errors is empty and
 * FilePath is non-empty.
 */
namespace LORVENIA.Bll.Features.Criteria.GetCriteriaFile.Models;

public sealed class FileExportResult
{
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public List<string> Errors { get; set; } = new();
    public bool IsSuccess => Errors.Count == 0 && !string.IsNullOrEmpty(FilePath);
}
