namespace LORVENIA.Bll.Features.Expertise.ExportExpertiseXml.Models;

/// <summary>
/// BasePath is where the results file is saved; null means the download folder.
/// </summary>
public sealed record ExportExpertiseXmlRequest(string? BasePath = null);
