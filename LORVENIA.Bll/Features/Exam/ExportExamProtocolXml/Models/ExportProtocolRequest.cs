namespace LORVENIA.Bll.Features.Exam.ExportExamProtocolXml.Models;

/// <summary>Параметры экспорта XML-протокола</summary>
/// <param name="BasePath">Базовый путь папки-обмена</param>
public sealed record ExportProtocolRequest(string? BasePath = null);
