/*
 * Abstract expert name record where MiddleName alone is nullable and the other name fields start
 * as empty strings.
 */
namespace LORVENIA.Common.Dal.Entities;

public abstract class ExpertBase
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? MiddleName { get; set; }
    public string NormalizedName { get; set; } = string.Empty;
}
