/*
 * Classes that XmlSerializer reads a package file into. Strings default to empty, lists to empty,
 * and Expert and Exam to new objects, so elements missing from the file leave those values rather
 * than null.
 */
namespace LORVENIA.Common.XmlModels.Expertise;

/// <summary>
/// package.xml of an expertise package (UTF-16, XmlSerializer): the expert, the exam with its
/// participants and variants.
/// </summary>
public class ExpertisePackageXml
{
    public Guid Id { get; set; }
    public DateTime IssueDate { get; set; }
    public DateTime? LastIssuedDateTime { get; set; }
    /// <summary>
    /// Never null after deserialization: if the element is absent, the constructed default stays in
    /// place.
    /// </summary>
    public ExpertXml Expert { get; set; } = new();
    public ExamXml Exam { get; set; } = new();
}

public class ExpertXml
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
}

public class ExamXml
{
    public Guid Id { get; set; }
    public string Region { get; set; } = string.Empty;
    public string Ppe { get; set; } = string.Empty;
    public string Msu { get; set; } = string.Empty;
    public string SubjectCode { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    /// <summary>
    /// A missing date leaves DateTime's default value, since the property is not nullable.
    /// </summary>
    public DateTime ExamDate { get; set; }
    /// <summary>
    /// An absent Participants or Variants element leaves an empty list rather than null.
    /// </summary>
    public List<ParticipantXml> Participants { get; set; } = [];
    public List<string> Variants { get; set; } = [];
}

public class ParticipantXml
{
    public Guid Id { get; set; }
    public Guid GlobalId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string Auditory { get; set; } = string.Empty;
    public string RegNumber { get; set; } = string.Empty;
    /// <summary>
    /// XmlSerializer reads bool only as "true", "false", "1" or "0"; any other text fails the whole
    /// deserialization.
    /// </summary>
    public bool IsOvz { get; set; }
    public bool WorkMissed { get; set; }
    /// <summary>
    /// A missing element leaves 0.
    /// </summary>
    public int ExpertiseDuration { get; set; }
}
