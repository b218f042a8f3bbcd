/*
 * Outcome of a manual audio upload; the handler fills Success, FileName and ActiveAudioId, and
 * reports failures by throwing.
 */
namespace LORVENIA.Bll.Features.Expertise.UploadAudioManual;

public class UploadManualAudioResult
{
    public bool Success { get; set; }
    public string ErrorMessage { get; set; }
    public string FileName { get; set; }
    public Guid? ActiveAudioId { get; set; }
}
