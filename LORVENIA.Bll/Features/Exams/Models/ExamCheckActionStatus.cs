namespace LORVENIA.Bll.Features.Exams.Models;

/// <summary>
/// Shared outcome codes for exam recording start and stop actions.
/// </summary>
public enum ExamCheckActionStatus
{
    /// <summary>
    /// Операция выполнена успешно.
    /// </summary>
    Success,

    /// <summary>
    /// Неверный пароль.
    /// </summary>
    InvalidPassword,

    /// <summary>
    /// Сервер получил некорректную модель и не может обработать запрос.
    /// </summary>
    ValidationError,

    /// <summary>
    /// Экзамен не найден.
    /// </summary>
    ExamNotFound,

    /// <summary>
    /// Запись уже запущена.
    /// </summary>
    AlreadyStarted,

    /// <summary>
    /// Запись уже завершена.
    /// </summary>
    AlreadyCompleted,

    /// <summary>
    /// Запись ещё не была начата.
    /// </summary>
    NotStartedYet,

    /// <summary>
    /// Возникла непредвиденная ошибка на сервере при обработке запроса.
    /// </summary>
    Failed
}
