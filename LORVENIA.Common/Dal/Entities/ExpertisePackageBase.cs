/*
 * Ties one exam (ExamId) to one expert (ExpertId), with a creation time and an optional
 * last-issued time.
 */
namespace LORVENIA.Common.Dal.Entities;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

public class ExpertisePackageBase
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastIssuedDateTime { get; set; }

    public Guid ExamId { get; set; }
    
    public ExamBase Exam { get; set; }
    
    public int ExpertId { get; set; }
    
    /// <summary>
    /// Expert and Participants are NotMapped, so EF Core persists only the ExpertId key and not
    /// these objects.
    /// </summary>
    [NotMapped]
    public ExpertBase Expert { get; set; }
    
    [NotMapped]
    public virtual List<ParticipantBase> Participants { get; set; } = new();
}
