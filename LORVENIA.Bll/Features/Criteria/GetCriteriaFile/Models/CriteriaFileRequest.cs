/*
 * Immutable request model holding an optional base folder path, null by default.
 */
namespace LORVENIA.Bll.Features.Criteria.GetCriteriaFile.Models;

public sealed record CriteriaFileRequest(string? BasePath = null);
