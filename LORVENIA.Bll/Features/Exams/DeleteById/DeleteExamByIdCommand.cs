namespace LORVENIA.Bll.Features.Exams.DeleteById;

/// <summary>
/// Команда для удаления экзамена по Id.
/// </summary>
/// <param name="ExamId">Id экзамена</param>
/// <param name="Password">Пароль для подтверждения</param>
public record DeleteExamByIdCommand(Guid ExamId, string Password)
    : IRequest<DeleteExamByIdResult>;
