/*
 * Upload outcome returned to callers: a status plus the accepted file's name.
 */
namespace LORVENIA.Bll.Features.Exam.UploadExam;

public class UploadExamXmlResult
{
    public UploadExamXmlStatus Status { get; set; }

    public string? FileName { get; set; }
}
