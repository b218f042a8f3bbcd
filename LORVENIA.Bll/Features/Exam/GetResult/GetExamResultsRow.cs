/*
 * Immutable row type that GetExamResultsQuery returns as a read-only list; it pairs a
 * participant's result with nullable expert, status, variant and upload fields.
 */
using System;

namespace LORVENIA.Bll.Features.Exam.GetResult;

public sealed record GetExamResultsRow(
    int? ExpertId,                 
    string? ExpertFio,
    Guid ParticipantId,            
    string? ParticipantFio,
    bool IsOvz,
    int? Status,                   
    string? VariantNumber,
    DateTime? UploadDateUtc,      
    int TotalScore,               
    bool IsLowScore              
);
