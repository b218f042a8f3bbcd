/*
 * Declares the MediatR request that imports audio for one exam from a UnifiedUploadRequest, along
 * with the immutable records its handler returns: counts of participants and saved files, detected
 * duplicates, processed archives, and archives or participants that could not be used.
 */
using LORVENIA.Bll.Features.Models;
using LORVENIA.Common.Dto;
using MediatR;

namespace LORVENIA.Bll.Features.Exam.ImportExamAudioUnified;

public sealed record InvalidArchiveItem(string FileName, string Message);
public sealed record InvalidParticipantWithArchives(string ParticipantName, IReadOnlyList<string> Archives);

public sealed record ImportExamAudioBatchResult(
    Guid ExamId,
    int ParticipantsInXml,
    int FoundInDb,
    int SavedToTemp,
    int SavedToPermanent,
    IReadOnlyList<DuplicateAudioItem> Duplicates,
    IReadOnlyList<string> ProcessedArchives,
    IReadOnlyList<InvalidArchiveItem> InvalidArchives,
    IReadOnlyList<InvalidParticipantWithArchives> InvalidParticipantsWithArchives
);

/// <summary>
/// Existing is nullable while New is required, so a duplicate entry can be reported even without a
/// stored audio record to compare against.
/// </summary>
public sealed record DuplicateAudioItem(
    Guid ParticipantId,
    Guid ParticipantGlobalId,
    string ParticipantFio,
    ParticipantAudioInfoDto? Existing,
    ParticipantAudioInfoDto New
);

public sealed record ImportExamAudioUnifiedCommand(Guid ExamId, UnifiedUploadRequest Upload) : IRequest<ImportExamAudioBatchResult>;
