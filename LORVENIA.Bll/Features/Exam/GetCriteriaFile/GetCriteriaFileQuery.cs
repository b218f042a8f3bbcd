/*
 * MediatR query for the criteria PDF, optionally written into a given folder.
 */
using MediatR;
using LORVENIA.Bll.Features.Criteria.GetCriteriaFile.Models;

namespace LORVENIA.Bll.Features.Exam.GetCriteriaFile;

public sealed record GetCriteriaFileQuery(string? BasePath = null) : IRequest<FileExportResult>;
