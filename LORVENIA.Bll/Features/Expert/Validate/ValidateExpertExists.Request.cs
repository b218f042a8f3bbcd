using MediatR;

namespace LORVENIA.Bll.Features.Expert.Validate;

/// <summary>
/// Запрос валидации существования эксперта.
/// </summary>
public sealed record ValidateExpertExistsCommand(
    int? Id,
    string FirstName,
    string LastName,
    string? MiddleName) : IRequest<bool>;
