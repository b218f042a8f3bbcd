namespace LORVENIA.Bll.Features.Exam.UploadExam;
/// <summary>
/// Статус загрузки экзамена в систему.
/// </summary>
public enum UploadExamXmlStatus {
    Success,
    InvalidFileName,
    UnreadableFile,
    InvalidXmlFormat,
    ExamAlreadyExists,
    /// <summary>
    /// Failed covers errors not matched by the specific statuses above.
    /// </summary>
    Failed
}
