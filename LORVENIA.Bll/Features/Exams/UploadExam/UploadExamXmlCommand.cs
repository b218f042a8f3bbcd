using MediatR;

namespace LORVENIA.Bll.Features.Exams.UploadExam;

/// <summary>
/// Команда на загрузку XML-файла с информацией об экзамене ИС-9
/// </summary>
/// <param name="Path">Путь к XML-файлу</param>
public record UploadExamXmlCommand(string Path) : IRequest<UploadExamXmlResult>;
