/*
 * A participant in one exam, keyed by Id with a separate GlobalId, holding name, class and
 * auditory, identifiers, flags and answer timing. Exam, ExpertisePackageId and ExpertisePackage
 * are NotMapped, so EF Core stores only the scalar fields.
 */
namespace LORVENIA.Common.Dal.Entities;

using System;
using System.ComponentModel.DataAnnotations.Schema;

public class ParticipantBase
{
    public Guid Id { get; set; }
    
    public Guid GlobalId { get; set; }
    
    public Guid ExamId { get; set; }
    
    [NotMapped]
    public virtual ExamBase Exam { get; set; }

    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string MiddleName { get; set; }
    public string? Class { get; set; }
    public int? Auditory { get; set; }

    public long KimNumber { get; set; }
    public string Barcode { get; set; }
    public string RegNumber { get; set; }

    public bool IsOvz { get; set; }
    public bool HasAudio { get; set; }
    
    [NotMapped]
    public Guid? ExpertisePackageId { get; set; }
    
    /// <summary>
    /// Starts as a new empty package instance, so it is not null after construction.
    /// </summary>
    [NotMapped]
    public virtual ExpertisePackageBase ExpertisePackage { get; set; } = new();

    /// <summary>
    /// All three answer fields are nullable, and each can be set or left empty on its own.
    /// </summary>
    public DateTime? AnswerStartedAt { get; set; }
    public DateTime? AnswerFinishedAt { get; set; }
    public int? AnswerLength { get; set; }
    public bool IsLowScore { get; set; }
    public bool IsAudioReplaced { get; set; }
}
