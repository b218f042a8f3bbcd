/*
 * Clears a participant's recorded answer. The handler checks the password, loads the participant,
 * and deletes their .ogg file from the exam's audio folder if it is there. It then sets HasAudio
 * to false, clears AnswerFinishedAt and saves. Expected failures come back as a
 * ResetParticipantAudioResult with a status and a message rather than as thrown exceptions.
 */
using LORVENIA.Dal;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.Services.Password;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Bll.Features.Participants.ResetAudio;
public record ResetParticipantAudioCommand(
    Guid ParticipantId,
    string Password) : IRequest<ResetParticipantAudioResult>;

public class ResetParticipantAudioHandler
    : IRequestHandler<ResetParticipantAudioCommand, ResetParticipantAudioResult>
{
    private readonly Is9DbContext _db;
    private readonly IPasswordService _passwordService;
    private readonly IPathService _pathService;

    public ResetParticipantAudioHandler(
        Is9DbContext db,
        IPasswordService passwordService,
        IPathService pathService)
    {
        _db = db;
        _passwordService = passwordService;
        _pathService = pathService;
    }

    public async Task<ResetParticipantAudioResult> Handle(
        ResetParticipantAudioCommand request,
        CancellationToken cancellationToken)
    {
        // The password is checked first, so a wrong password returns InvalidPassword before any
        // database read or file deletion happens.
        if (!await _passwordService.ValidatePassword(request.Password, cancellationToken))
            return ResetParticipantAudioResult.Fail(
                ResetAudioStatus.InvalidPassword, "Неверный пароль");

        var participant = await _db.Participants
            .Include(p => p.Exam)
            .FirstOrDefaultAsync(p => p.Id == request.ParticipantId, cancellationToken);

        if (participant == null)
            return ResetParticipantAudioResult.Fail(
                ResetAudioStatus.ParticipantNotFound, "Участник не найден");

        var examFolder = _pathService.GetExamAudioFolder(participant.ExamId);
        // The file is looked up by the participant's GlobalId inside the exam's folder, as
        // "{GlobalId}.ogg".
        var audioPath = Path.Combine(examFolder, $"{participant.GlobalId}.ogg");

        // A missing file is not an error here: the database flags are still reset below.
        if (File.Exists(audioPath))
        {
            try
            {
                File.Delete(audioPath);
            }
            catch (Exception ex)
            {
                // If deletion fails, the handler returns before SaveChangesAsync, so the
                // participant's flags in the database stay unchanged.
                return ResetParticipantAudioResult.Fail(
                    ResetAudioStatus.Error, "Ошибка удаления файла: " + ex.Message);
            }
        }

        participant.HasAudio = false;
        // AnswerStartedAt and AnswerLength are not touched by a reset.
        participant.AnswerFinishedAt = null;

        await _db.SaveChangesAsync(cancellationToken);

        return ResetParticipantAudioResult.Success();
    }
}

/// <summary>
/// Success leaves Message null; Fail may carry a text message for the caller.
/// </summary>
public class ResetParticipantAudioResult
{
    public ResetAudioStatus Status { get; set; }
    public string? Message { get; set; }

    public static ResetParticipantAudioResult Success() =>
        new ResetParticipantAudioResult { Status = ResetAudioStatus.Success };

    public static ResetParticipantAudioResult Fail(ResetAudioStatus status, string? message = null) =>
        new ResetParticipantAudioResult { Status = status, Message = message };
}
