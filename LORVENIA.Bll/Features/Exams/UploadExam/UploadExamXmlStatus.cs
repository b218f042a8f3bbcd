/*
 * Possible outcomes of uploading an exam from an XML file.
 */
namespace LORVENIA.Bll.Features.Exams.UploadExam;

public enum UploadExamXmlStatus
{
    Success,
    InvalidFileName,
    UnreadableFile,
    InvalidXmlFormat,
    ExamAlreadyExists,
    Failed
}
