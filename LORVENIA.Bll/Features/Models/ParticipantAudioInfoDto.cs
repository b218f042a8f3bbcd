/*
 * Per-participant audio record. The string fields start as empty strings, not null, and the
 * timing, length and export fields are nullable.
 */
namespace LORVENIA.Bll.Features.Models;

public class ParticipantAudioInfoDto
{
	public Guid Id { get; set; }
	public Guid GlobalId { get; set; }

	public string FullName { get; set; } = string.Empty;
	public string Class { get; set; } = string.Empty;
	public string Auditory { get; set; } = string.Empty;

	public DateTime? StartedAt { get; set; }
	public DateTime? FinishedAt { get; set; }
	public double? AnswerLength { get; set; }

	public DateTime? ExportedAt { get; set; }
	public bool HasAudio { get; set; }
}
