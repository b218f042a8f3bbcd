namespace LORVENIA.Bll.Features.Expertise.DeleteById;

/// <summary>
/// Deletes one package with its expert, exam and files.
/// </summary>
public record DeleteExpertiseByIdCommand(Guid Id) : IRequest;
