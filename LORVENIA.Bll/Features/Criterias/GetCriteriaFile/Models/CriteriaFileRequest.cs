/*
 * Holds an optional target folder path for a criteria file export, defaulting to null.
 */
namespace LORVENIA.Bll.Features.Criterias.GetCriteriaFile.Models;

public sealed record CriteriaFileRequest(string? BasePath = null);
