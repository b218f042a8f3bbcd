/*
 * Holds a generated file's path and name plus any collected errors.
 */
namespace LORVENIA.Bll.Features.Exam.GetAuditoryListPdf.Models;

public sealed class GetAuditoryListPdfResult()
{
    public string FilePath { get; set; }
    public string FileName { get; set; }
    public List<string> Errors { get; set; } = [];
    /// <summary>
    /// True only when there are no errors and the path is non-empty.
    /// </summary>
    public bool IsSuccess => Errors.Count == 0 && !string.IsNullOrEmpty(FilePath);
}
