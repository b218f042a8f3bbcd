/*
 * MediatR query carrying the exam id, answered with the PDF bytes.
 */
using LORVENIA.Bll.Features.Exam.GetAuditoryListPdf.Models;
using MediatR;
using System;
namespace LORVENIA.Bll.Features.Exam.GetAuditoryListPdf;

public record GetAuditoryListPdfQuery(Guid ExamId) : IRequest<byte[]>;
