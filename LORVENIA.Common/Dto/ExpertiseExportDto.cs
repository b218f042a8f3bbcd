namespace LORVENIA.Common.Dto;

/// <summary>
/// Results of one expertise package (.is9m, XmlSerializer), as the management side imports them:
/// the exam's id there, the package and, per participant, its GlobalId, review time, variant and
/// the marks C01…C13 in criteria order.
/// </summary>
public class ExpertiseExportDto
{
    public Guid ExamId { get; set; }
    public Guid ExpertisePackageId { get; set; }
    public List<ExpertiseParticipantExportDto> Participants { get; set; } = [];
}

public class ExpertiseParticipantExportDto
{
    public Guid ParticipantId { get; set; }
    public int ExpertiseDuration { get; set; }
    public int VariantNumber { get; set; }
    public ExpertiseScoreDto? Score { get; set; }
}

public class ExpertiseScoreDto
{
    public int C01 { get; set; }
    public int C02 { get; set; }
    public int C03 { get; set; }
    public int C04 { get; set; }
    public int C05 { get; set; }
    public int C06 { get; set; }
    public int C07 { get; set; }
    public int C08 { get; set; }
    public int C09 { get; set; }
    public int C10 { get; set; }
    public int C11 { get; set; }
    public int C12 { get; set; }
    public int C13 { get; set; }
}
