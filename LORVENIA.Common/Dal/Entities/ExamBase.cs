/*
 * Abstract exam keyed by a Guid, carrying the integer codes Region, Msu and Ppe, the subject, the
 * date and the school name. EF Core ignores the three NotMapped lists, and each starts as an empty
 * list rather than null.
 */
namespace LORVENIA.Common.Dal.Entities;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

public abstract class ExamBase
{
    public Guid Id { get; set; }
    
    public int Region { get; set; }
    public int Msu { get; set; }
    public int Ppe { get; set; }
    
    public int SubjectCode { get; set; }
    public string SubjectName { get; set; }
    public DateTime ExamDate { get; set; }
    
    public string SchoolName { get; set; }

    [NotMapped]
    public List<ParticipantBase> Participants { get; set; } = new();
    
    [NotMapped]
    public List<ExpertisePackageBase> ExpertisePackages { get; set; } = new();
    
    [NotMapped]
    public List<ExamVariantBase> ExamVariants { get; set; } = new();
}
