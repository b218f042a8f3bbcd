using LORVENIA.Bll.Features.Exams.Models;
using LORVENIA.Dal;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Exams.GetUnfinished
{
    /// <summary>
    /// Finds the running exam and tries to start its recording before the UI opens it.
    /// </summary>
    public sealed class GetUnifinishedExamQueryHandler(Is9DbContext db, LORVENIA.Bll.Services.Recording.IStreamingConsistencyService streamingConsistency)
        : IRequestHandler<GetUnifinishedExamQuery, GetUnifinishedExamResult>
    {
        private Is9DbContext _db = db;
        private readonly LORVENIA.Bll.Services.Recording.IStreamingConsistencyService _streamingConsistency = streamingConsistency;

        public async Task<GetUnifinishedExamResult> Handle(GetUnifinishedExamQuery request, CancellationToken ct)
        {
            // An exam counts as running once started and not yet ended; if several match, the most
            // recently started one is used.
            var running = await _db.Exams
                .AsNoTracking()
                .Where(x => x.StartDateTime != null && x.EndDateTime == null)
                .OrderByDescending(x => x.StartDateTime)
                .Select(x => new { x.Id })
                .FirstOrDefaultAsync(ct);

            // No running exam gives a result with both ExamId and Status null.
            if (running is null)
            {
                return new GetUnifinishedExamResult();
            }

            // Only a device disconnect reports Failed; any other failure still returns Success
            // with the exam id.
            try
            {
                // Ensure a streaming session exists and recording is running for this exam.
                await _streamingConsistency.StartStreamingForExamAsync(running.Id, ct);
            }
            catch (DeviceDisconnectedException)
            {
                // Propagate as a special result so that UI can distinguish
                // an actual audio device disconnect from other unexpected errors.
                return new GetUnifinishedExamResult
                {
                    Status = ExamCheckActionStatus.Failed,
                    ExamId = running.Id
                };
            }
            catch
            {
                // Ignore other errors – UI must at least be able to open the running exam page.
            }

            return new GetUnifinishedExamResult
            {
                Status = ExamCheckActionStatus.Success,
                ExamId = running.Id
            };
        }
    }
}
