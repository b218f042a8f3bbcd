/*
 * Copies a PDF embedded in this assembly to disk and reports where it was written. The handler
 * picks a target folder, either from the query or from the path service's download folder, and
 * creates the folder when it is missing. It then streams the manifest resource into a file with a
 * fixed name, replacing any existing file of that name. Custom exceptions pass through unchanged,
 * and any other failure is logged and surfaces as a ConflictException.
 */
using LORVENIA.Bll.Features.Criterias.GetCriteriaFile.Models;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Services.Paths;
using MediatR;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORVENIA.Common.ErrorHandling;
using SystemErrors = LORVENIA.Common.ErrorHandling.StationsError.ErrorRegistry.Common.System;

namespace LORVENIA.Bll.Features.Criterias.GetCriteriaFile;

public sealed class GetCriteriaFileHandler(
        IPathService pathService,
        ILogger<GetCriteriaFileHandler> logger)
    : IRequestHandler<GetCriteriaFileQuery, FileExportResult>
{
    public async Task<FileExportResult> Handle(GetCriteriaFileQuery request, CancellationToken ct)
    {
        var result = new FileExportResult();

        logger.LogInformation("Начинаем выгрузку файла с критериями в {BasePath}",
            request.BasePath);

        try
        {
            const string fileName = "Критерии оценивания.pdf";
            
            // Only null falls back to the default folder; any other value, even an empty string,
            // is used as given.
            var basePath = request.BasePath ?? pathService.GetDownloadFolder();

            // Если вдруг папки нет (первый запуск) — создаем
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }

            // Полный путь назначения
            var destPath = Path.Combine(basePath, fileName);

            var assembly = Assembly.GetExecutingAssembly();
            const string resourceName = "LORVENIA.Bll.Assets.Criteria.pdf";

            // Returns null when no embedded resource has exactly this name.
            await using var stream = assembly.GetManifestResourceStream(resourceName);
            
            if (stream == null)
            {
                logger.LogWarning("Ресурс '{resourceName}' не найден в сборке. Проверьте имя и Build Action.",
                    resourceName);

                throw ErrorExtensions.Throw<NotFoundException>(StationsError.ErrorRegistry.Expertise.Criteria.PdfNotFound);
            }

            // FileMode.Create truncates an existing file, and FileShare.None keeps other handles
            // off the file until the copy ends.
            await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write,
                FileShare.None);
            await stream.CopyToAsync(fileStream, ct);
            
            result.FilePath = destPath;
            result.FileName = fileName;
        }
        catch (BaseCustomException)
        {
            // Rethrown before the general catch so that domain errors keep their own type and
            // code.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка выгрузки критериев");
            throw ErrorExtensions.Throw<ConflictException>(SystemErrors.ReadXmlError);
        }

        return result;
    }
}
