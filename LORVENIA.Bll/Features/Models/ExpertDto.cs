/*
 * Expert data holder whose only constructor sets every property. HasExpertisePackages is false
 * unless passed, and all properties stay settable afterwards.
 */
namespace LORVENIA.Bll.Features.Models;

public class ExpertDto
{
	public ExpertDto(
		int id,
		string firstName,
		string lastName,
		string middleName,
		string position,
		bool hasExpertisePackages = false
	)
	{
		Id = id;
		FirstName = firstName;
		LastName = lastName;
		MiddleName = middleName;
		Position = position;
		HasExpertisePackages = hasExpertisePackages;
	}

	public int Id { get; set; }
	public string FirstName { get; set; }
	public string LastName { get; set; }
	public string MiddleName { get; set; }
	public string Position { get; set; }
	public bool HasExpertisePackages { get; set; }
}
