/*
 * Handles the cancel-import request by deleting the exam's temporary import folder with everything
 * in it, then returns an empty result; the work runs synchronously.
 */
using LORVENIA.Common.Services.Paths;
using MediatR;

namespace LORVENIA.Bll.Features.Exam.CancelExamAudioImport;

public sealed class CancelExamAudioImportHandler
    : IRequestHandler<CancelExamAudioImportCommand, CancelExamAudioImportResult> {

    private readonly IPathService _pathService;

    public CancelExamAudioImportHandler(IPathService pathService) {
        _pathService = pathService;
    }

    public Task<CancelExamAudioImportResult> Handle(
        CancelExamAudioImportCommand request,
        CancellationToken ct) {

        var tempFolder = _pathService.GetTempExamImportFolder(request.ExamId);

        // A missing folder is not an error, so repeated cancels succeed.
        if (Directory.Exists(tempFolder))
            Directory.Delete(tempFolder, recursive: true);

        return Task.FromResult(new CancelExamAudioImportResult());
    }
}
