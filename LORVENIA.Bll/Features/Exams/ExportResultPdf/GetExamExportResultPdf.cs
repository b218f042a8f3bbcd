/*
 * MediatR request asking for an exam's results as a PDF export.
 */
using LORVENIA.Bll.Features.Exams.ExportResultPdf.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Exams.ExportResultPdf;

public sealed record GetExamExportResultPdf(
    Guid ExamId,
    string? BasePath = null
) : IRequest<ExportPdfResult>;
