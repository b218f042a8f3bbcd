/*
 * Record holding an optional base path that defaults to null.
 */
namespace LORVENIA.Bll.Features.Exam.GetAuditoryListPdf.Models;

public sealed record GetAuditoryListPdfRequest(string BasePath = null);
