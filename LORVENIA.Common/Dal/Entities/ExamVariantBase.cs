/*
 * Abstract exam variant: a string Value, empty by default, tied to one exam through ExamId and
 * Exam.
 */
namespace LORVENIA.Common.Dal.Entities;

using System;

public abstract class ExamVariantBase
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;

    public Guid ExamId { get; set; }
    
    public ExamBase Exam { get; set; }
}
