/*
 * Holds a file export's path, name and error list; the export counts as successful only when there
 * are no errors and the path is non-empty.
 */
using System.Collections.Generic;

namespace LORVENIA.Bll.Features.Criterias.GetCriteriaFile.Models;

public sealed class FileExportResult
{
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public List<string> Errors { get; set; } = new();

    public bool IsSuccess => Errors.Count == 0 && !string.IsNullOrEmpty(FilePath);
}
