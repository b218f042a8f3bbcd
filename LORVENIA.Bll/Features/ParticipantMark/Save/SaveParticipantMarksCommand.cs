/*
 * Carries one participant's finished review: the chosen variant, the time spent and one mark value
 * per criterion.
 */
using MediatR;

namespace LORVENIA.Bll.Features.ParticipantMark.Save;

public class SaveParticipantMarksCommand: IRequest
{
    public Guid ParticipantId { get; set; }
    
    public int VariantId { get; set; }

    /// <summary>
    /// Seconds; the handler stores this as the participant's total and replaces any earlier value.
    /// </summary>
    public int ReviewTime { get; set; }

    public List<ParticipantMarkDto> Marks { get; set; } = [];

    public class ParticipantMarkDto
    {
        public int CriteriaId { get; set; }
        public int Value { get; set; }
    }
}
