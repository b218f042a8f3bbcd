/*
 * Participant data holder. Unlike ParticipantAudioInfoDto, its strings have no initializers, so
 * they stay null until set, and Status is a nullable integer.
 */
namespace LORVENIA.Bll.Features.Models;

public class ParticipantDto
{
	public Guid Id { get; set; }
	public Guid GlobalId { get; set; }
	public string FirstName { get; set; }
	public string LastName { get; set; }
	public string MiddleName { get; set; }
	public string Class { get; set; }
	public string AuditoriumNumber { get; set; }
	public bool IsOvz { get; set; }
	public bool HasAudio { get; set; }
	public int? Status { get; set; }
	public bool IsAudioReplaced { get; set; }
}
