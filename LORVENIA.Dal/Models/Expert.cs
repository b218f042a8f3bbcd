/*
 * Expert record with required first and last names; their single package is deleted by cascade
 * when the expert is deleted.
 */
namespace LORVENIA.Dal.Models;

public class Expert
{
    public int Id { get; set; }
    public int ExternalId { get; set; }
    
    public string FirstName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    
    public ExpertisePackage Package { get; set; }
}
