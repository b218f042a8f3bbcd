using MediatR;

namespace LORVENIA.Bll.Features.Exam.ConfirmExamAudioImport;

/// <summary>Подтвердить решение оператора по конфликтам перед импортом аудио</summary>
/// <param name="ExamId">ID экзамена</param>
/// <param name="Items">Решения оператора по каждому конфликтующему участнику</param>
public sealed record ConfirmExamAudioImportCommand(
    Guid ExamId,
    IReadOnlyList<ConfirmParticipantItem> Items) : IRequest<ConfirmExamAudioImportResult>;

/// <summary>Решение по одному конфликтующему участнику</summary>
/// <param name="ParticipantId">ID участника</param>
/// <param name="IsOverwriteRequired">true — перезаписать, false — пропустить</param>
public sealed record ConfirmParticipantItem(Guid ParticipantId, bool IsOverwriteRequired);
