using LORVENIA.Bll.Features.Criterias.GetCriteriaFile.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Criterias.GetCriteriaFile;

/// <summary>
/// BasePath is where the file is saved. Null means the default download folder.
/// </summary>
public sealed record GetCriteriaFileQuery(
    string? BasePath = null // путь, куда сохранять файл. null => стандартный путь
) : IRequest<FileExportResult>;
