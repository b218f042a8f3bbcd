/*
 * Finishes an exam check as a MediatR command. Once the password is valid and the exam exists
 * without an end time, it stamps the end time, stops the live recording and then finalizes any
 * active streaming recordings. A failure to stop the recording is only logged, but a failure to
 * finalize clears the end time again and returns Failed, so the exam can be finished later.
 */
using LORVENIA.Bll.Services.Recording;
using LORVENIA.Bll.Features.Exams.Models;
using LORVENIA.Common.Services.Password;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Exams.FinishExamCheck;

public sealed class FinishExamCheckHandler : IRequestHandler<FinishExamCheckCommand, ExamCheckActionResult>
{
    private readonly Is9DbContext _db;
    private readonly IPasswordService _passwordService;
    private readonly StreamRecordingService _recordingService;
    private readonly IStreamingConsistencyService _consistency;
    private readonly ILogger<FinishExamCheckHandler> _logger;

    public FinishExamCheckHandler(
        Is9DbContext db,
        IPasswordService passwordService,
        StreamRecordingService rec,
        IStreamingConsistencyService consistency,
        ILogger<FinishExamCheckHandler> logger)
    {
        _db = db;
        _passwordService = passwordService;
        _recordingService = rec;
        _consistency = consistency;
        _logger = logger;
    }

    public async Task<ExamCheckActionResult> Handle(FinishExamCheckCommand request, CancellationToken ct)
    {
        // The password is checked before the exam is loaded, so a wrong password gives
        // InvalidPassword even for an unknown exam id.
        if (!await _passwordService.ValidatePassword(request.Password, ct))
        {
            return ExamCheckActionResult.Error(ExamCheckActionStatus.InvalidPassword, "Неверный пароль.");
        }

        var exam = await _db.Exams.FirstOrDefaultAsync(x => x.Id == request.ExamId, ct);
        if (exam == null)
        {
            return ExamCheckActionResult.Error(ExamCheckActionStatus.ExamNotFound, "Дата ИС-9 не найдена.");
        }

        // A set end time marks the check as finished, so a second call returns AlreadyCompleted.
        if (exam.EndDateTime.HasValue)
        {
            return ExamCheckActionResult.Error(ExamCheckActionStatus.AlreadyCompleted, "Проверка уже завершена.");
        }

        // The end time is only tracked here; it is saved at the end, or reset if finalizing fails.
        exam.EndDateTime = DateTime.Now;
        try
        {
            _recordingService.ClearAllEvents();
            _recordingService.OnDisconnect += (message) =>
            {
                var connId = Guid.NewGuid().ToString();
                _logger.LogInformation("OnDisconnect event fired. ExamId={ExamId}", request.ExamId);
            };
            await _recordingService.StopAsync(exam.Id, false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop recording session. ExamId={ExamId}", request.ExamId);
        }

        try
        {
            // Unlike the stop above, an exception here aborts the finish.
            await _consistency.FinalizeActiveStreamingRecordingsAsync(exam.Id, ct);
        }
        catch (Exception ex)
        {
            // The end time is cleared and saved so the AlreadyCompleted check does not block a
            // retry.
            exam.EndDateTime = null;
            await _db.SaveChangesAsync(ct);
            return ExamCheckActionResult.Error(ExamCheckActionStatus.Failed, $"Не удалось завершить запись: {ex.Message}");
        }

        await _db.SaveChangesAsync(ct);
        return ExamCheckActionResult.Success();
    }
}
