/*
 * Deletes an exam after a confirmation password is accepted. The exam is loaded with its
 * participants and checks, removed, and saved. Then the exam's tech-preparation and audio folders
 * are deleted from disk. The database change is saved before any files are touched, so a file
 * failure leaves the removal in place and is reported with its own message.
 */
using LORVENIA.Common.Services.Paths;
using LORVENIA.Common.Services.Password;
using LORVENIA.Dal.Models;
using Microsoft.EntityFrameworkCore;

namespace LORVENIA.Bll.Features.Exams.DeleteById;

public class DeleteExamByIdHandler(
    Is9DbContext db,
    IPasswordService passwordService,
    IPathService pathService)
    : IRequestHandler<DeleteExamByIdCommand, DeleteExamByIdResult>
{
    public async Task<DeleteExamByIdResult> Handle(
        DeleteExamByIdCommand request,
        CancellationToken cancellationToken)
    {
        var isPasswordValid = await passwordService.ValidatePassword(request.Password, cancellationToken);
        if (!isPasswordValid)
        {
            return DeleteExamByIdResult.Fail(DeleteExamStatus.InvalidPassword, "Неверный пароль");
        }

        // Participants and checks are loaded with the exam so they are tracked along with it when
        // it is removed.
        var exam = await db.Exams
            .Include(e => e.Participants)
            .Include(e => e.Checks)
            .FirstOrDefaultAsync(e => e.Id == request.ExamId, cancellationToken);

        if (exam is null)
        {
            return DeleteExamByIdResult.Fail(DeleteExamStatus.ExamNotFound, "Дата ИС-9 не найдена");
        }

        // This flag is set only after SaveChangesAsync succeeds. The catch block uses it to tell a
        // failed database delete from a failed folder delete.
        var areEntitiesDeleted = false;

        try
        {
            db.Exams.Remove(exam);
            await db.SaveChangesAsync(cancellationToken);
            areEntitiesDeleted = true;

            // This runs after the commit, so a failure here cannot undo the saved removal.
            DeleteAudioFiles(exam.Id);

            return DeleteExamByIdResult.Success();
        }
        catch (Exception exception)
        {
            if (areEntitiesDeleted)
            {
                return DeleteExamByIdResult.Fail(DeleteExamStatus.Error, "Не удалось удалить файлы ИС-9");
            }

            return DeleteExamByIdResult.Fail(DeleteExamStatus.Error, $"Ошибка при удалении: {exception.Message}");
        }
    }

    /// <summary>
    /// Each folder is deleted recursively only if it exists, so a missing folder is not an error.
    /// </summary>
    private void DeleteAudioFiles(Guid examId)
    {
        var techFolder = pathService.GetTechPreparationFolder(examId);
        if (Directory.Exists(techFolder))
        {
            Directory.Delete(techFolder, recursive: true);
        }

        var audioFolder = pathService.GetExamAudioFolder(examId);
        if (Directory.Exists(audioFolder))
        {
            Directory.Delete(audioFolder, recursive: true);
        }
    }
}
