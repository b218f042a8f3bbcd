/*
 * Participant marks result: the participant's id, name and variant, with each mark paired with its
 * criterion name.
 */
namespace LORVENIA.Bll.Features.Participants.GetMarks;

public sealed record GetParticipantMarksResult(
	Guid ParticipantId,
	string ParticipantFio,
	string VariantNumber,
	IReadOnlyList<ParticipantMarkItem> Marks
);


public sealed record ParticipantMarkItem(
	string CriteriaName,
	int Mark
);
