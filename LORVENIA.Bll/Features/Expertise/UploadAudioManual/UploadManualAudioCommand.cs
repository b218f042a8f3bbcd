using MediatR;

namespace LORVENIA.Bll.Features.Expertise.UploadAudioManual;

/// <summary>
/// Команда на ручную загрузку аудиофайла одного участника, когда записи по какой-то причине 
/// не оказалось в стандартной папке и настройка ручной загрузки была включена
/// </summary>
/// <param name="ExpertisePackageId">GUID пакета заданий</param>
/// <param name="ParticipantGlobalId">GUID участника</param>
/// <param name="Path">Путь к файлу записи</param>
public record UploadManualAudioCommand(Guid ExpertisePackageId, Guid ParticipantGlobalId, string Path) : IRequest<UploadManualAudioResult>;
