/*
 * Returned by UploadExpertisePackageHandler with Status and UploadedExpertiseId set, while
 * FileName keeps its default.
 */
using LORVENIA.Bll.Enums;

namespace LORVENIA.Bll.Features.Expertise.Upload;

public class UploadExpertisePackageResult
{
    public string FileName { get; set; } = string.Empty;
    public UploadStatus Status { get; set; }
    public Guid? UploadedExpertiseId { get; set; } // ID созданного пакета
}
