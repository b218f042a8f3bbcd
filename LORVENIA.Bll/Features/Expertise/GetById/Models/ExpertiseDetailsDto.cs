/*
 * Nested result shapes returned by GetExpertiseDetailsHandler: the package holds an expert and an
 * exam, and the exam holds participants, each with marks, plus variants. Object and list
 * properties start as new empty instances, so consumers see empty values instead of null when
 * nothing was assigned.
 */
namespace LORVENIA.Bll.Features.Expertise.GetById.Models;

public class ExpertiseDetailsDto
{
    public Guid ExpertisePackageId { get; set; }
    public DateTime IssueDate { get; set; }
    /// <summary>
    /// Null when the source package has no save time.
    /// </summary>
    public DateTime? LastSaveDateTime { get; set; }
    public ExpertDto Expert { get; set; } = new();
    public ExamDto Exam { get; set; } = new();
}

public class ExpertDto
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
}

public class ExamDto
{
    public Guid Id { get; set; }
    public string Region { get; set; } = string.Empty;
    public string Ppe { get; set; } = string.Empty;
    public string Msu { get; set; } = string.Empty;
    public string SubjectCode { get; set; } = string.Empty;
    public string SubjectName { get; set; } = string.Empty;
    public DateTime ExamDate { get; set; }
    /// <summary>
    /// One entry per participant of the exam, in source order.
    /// </summary>
    public List<ParticipantDto> Participants { get; set; } = [];
    public List<VariantDto> Variants { get; set; } = [];
}

public class VariantDto
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
}

public class ParticipantDto
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string Auditory { get; set; } = string.Empty;
    public bool IsOvz { get; set; }
    public string RegNumber { get; set; } = string.Empty;
    public bool WorkMissed { get; set; }
    /// <summary>
    /// Uses the data layer's enum directly, so its values pass through unchanged.
    /// </summary>
    public Dal.Enums.ParticipantWorkStatus WorkStatus { get; set; }
    public DateTime? CheckStarted { get; set; }
    public DateTime? CheckCompleted { get; set; }
    /// <summary>
    /// Filled from the source's ReviewTimeSeconds, so the unit is seconds.
    /// </summary>
    public int? ReviewTime { get; set; }
    /// <summary>
    /// Id of the participant's first audio flagged IsActive; null when none is flagged.
    /// </summary>
    public Guid? ActiveAudioId { get; set; }
    /// <summary>
    /// Внешний идентификатор участника.
    /// </summary>
    public Guid ExternalId { get; set; }
    /// <summary>
    /// Null when the participant has no variant assigned in the source.
    /// </summary>
    public int? VariantId { get; set; }
    public bool IsManualAudioUploaded { get; set; }
    public string? ManualAudioFileName { get; set; }
    
    /// <summary>
    /// One entry per stored mark, each tied to a criterion through CriteriaId.
    /// </summary>
    public List<ParticipantMarkDto> Marks { get; set; } = [];
}

public class ParticipantMarkDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Copied as is; stays null when the stored mark has no value.
    /// </summary>
    public int? Value { get; set; }
    public int CriteriaId { get; set; }
}
