/*
 * MediatR request asking for an XML export of one expertise package, with an optional BasePath
 * defaulting to null.
 */
using LORVENIA.Bll.Features.Expertise.ExportExpertiseXml.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Expertise.ExportExpertiseXml;

public sealed record ExportExpertiseXmlQuery(Guid ExpertisePackageId, string? BasePath = null)
    : IRequest<ExportExpertiseXmlResult>;
