/*
 * Exam belonging to exactly one expertise package, with its participants, variants and checks. It
 * also records when the recording ended and whether the stream was converted.
 */
namespace LORVENIA.Dal.Models;

public class Exam
{
    /// <summary>
    /// A new Guid is assigned when the object is constructed, so the key exists before the entity
    /// is inserted.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The repository looks up exams by this external id together with Ppe and the expert's
    /// ExternalId.
    /// </summary>
    public Guid ExternalId { get; set; }

    public Guid ExpertisePackageId { get; set; }
    public ExpertisePackage ExpertisePackage { get; set; } = null!;

    public DateTime ExamDate { get; set; }
    public string Region { get; set; } = string.Empty;
    public string Ppe { get; set; } = string.Empty;
    public string Msu { get; set; } = string.Empty;
    public string SubjectCode { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;

    public ICollection<Participant> Participants { get; set; } = new List<Participant>();
    public ICollection<ExamVariant> Variants { get; set; } = new List<ExamVariant>();

    /// <summary>
    /// Set when the exam's recording ends; the stream recording is converted to OGG after that.
    /// </summary>
    public DateTime? EndDateTime { get; set; }
    public bool IsStreamRecordingConverted { get; set; }
    public ICollection<TechPreparationCheck> Checks { get; set; } = new List<TechPreparationCheck>();
}
