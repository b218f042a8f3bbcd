using MediatR;

namespace LORVENIA.Bll.Features.Exam.ExportExamProtocolXml;

/// <summary>Запрос на экспорт протокола экзамена в XML.</summary>
/// <param name="ExamId">Идентификатор экзамена</param>
/// <param name="BasePath">Базовый путь папки-обмена</param>
public sealed record ExportExamProtocolQuery(Guid ExamId, string? BasePath = null)
    : IRequest<Models.ExportProtocolResult>;

/// <summary>Результат экспорта XML-протокола</summary>
/// <param name="FileName">Имя файла</param>
/// <param name="FileContent">Содержимое файла</param>
public sealed record ExportExamProtocolXmlResult(string FileName, byte[] FileContent);
