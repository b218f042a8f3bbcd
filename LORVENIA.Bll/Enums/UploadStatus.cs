/*
 * Outcome codes for an upload: success or one of four failure kinds.
 */
namespace LORVENIA.Bll.Enums;

public enum UploadStatus
{
    Success,
    Conflict,
    InvalidXml,
    InvalidFile,
    Failed
}
