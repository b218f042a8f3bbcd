namespace LORVENIA.Bll.Features.Expertises.ImportResult;

/// <summary>
/// Ответ хэндлера импорта результатов ЭПК.
/// </summary>
/// <param name="ExpertisePackageId">
/// Идентификатор пакета с результатами экспертизы (<see cref="LORVENIA.Dal.Models.ExpertisePackage.ExpertisePackageId"/>).
/// </param>
/// <param name="UpdatedParticipants">
/// Количество обновлённых записей участников номера (<see cref="LORVENIA.Dal.Models.ParticipantWork"/>).
/// </param>
/// <param name="UpsertedMarks">
/// Количество добавленных/обновлённых записей оценок (<see cref="LORVENIA.Dal.Models.ParticipantWork"/>)
/// после парсинга.
/// </param>
/// <param name="ImportedAtUtc">
/// Момент завершения обработки пакета (после <c>SaveChanges()</c>), UTC.
/// </param>
public sealed record ImportExpertiseResultsResponse(
    Guid ExpertisePackageId,
    int UpdatedParticipants,
    int UpsertedMarks,
    DateTime ImportedAtUtc);
