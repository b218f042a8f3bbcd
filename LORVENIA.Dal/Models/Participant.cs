/*
 * Exam participant holding personal and placement data, check and answer timing, a variant, marks
 * and audio files. The repository loads Marks and Audios together with the exam, and any of them
 * is deleted by cascade when its exam is deleted.
 */
using LORVENIA.Dal.Enums;

namespace LORVENIA.Dal.Models;

public class Participant
{
    public Guid Id { get; set; }
    public Guid ExamId { get; set; }
    public Exam Exam { get; set; } = null!;
    
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public bool IsOvz { get; set; }
    public string Auditory { get; set; } = string.Empty;
    public bool WorkMissed { get; set; }
    
    public ParticipantWorkStatus WorkStatus { get; set; }

    public DateTime? CheckStarted { get; set; }
    public DateTime? CheckCompleted { get; set; }
    public int? ReviewTimeSeconds { get; set; }

    public string RegNumber { get; set; } = string.Empty;

    /// <summary>
    /// VariantId is nullable, so a participant can be stored before a variant is assigned.
    /// </summary>
    public int? VariantId { get; set; }
    public ExamVariant Variant { get; set; } = null!;

    public Guid GlobalId { get; set; }

    /// <summary>
    /// Both collections start empty, so code can add to them without a null check.
    /// </summary>
    public List<ParticipantMark> Marks { get; set; } = new();
    public ICollection<ParticipantAudio>  Audios { get; set; }  = new List<ParticipantAudio>();
    public bool IsManualAudioUploaded {get;set;}
    public string? ManualAudioFileName {get;set;}

    public bool HasAudio { get; set; }
    public ParticipantStatus? Status { get; set; }
    public bool IsAudioReplaced { get; set; }
    public DateTime? AnswerStartedAt { get; set; }
    public DateTime? AnswerFinishedAt { get; set; }
    public int? AnswerLength { get; set; }
    public DateTime? AnswerExportedAt { get; set; }
}
