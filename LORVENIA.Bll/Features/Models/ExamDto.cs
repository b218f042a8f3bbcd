/*
 * Exam summary with id, Ppe, date and status; the three counts are nullable, so they can stay
 * unset rather than zero.
 */
using LORVENIA.Dal.Enums;


namespace LORVENIA.Bll.Features.Models;

public class ExamDto
{
	public Guid Id { get; set; }
	public int Ppe { get; set; }
	public DateTime ExamDate { get; set; }
	public ExamStatus ExamStatus { get; set; }
	public int? ParticipantsCount { get; set; }
	public int? WorksCount { get; set; }
	public int? NotDistributedWorksCount { get; set; }
}
