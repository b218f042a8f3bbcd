/*
 * Copies a PDF embedded in this assembly to disk and reports the outcome in a FileExportResult
 * instead of throwing. The target folder is the query's BasePath or, when that is null, the path
 * service's download folder, and it is created if absent. A missing resource or any exception adds
 * an entry to Errors and leaves FilePath unset, so IsSuccess stays false.
 */
using LORVENIA.Common.Services.Paths;
using MediatR;
using LORVENIA.Bll.Features.Criteria.GetCriteriaFile.Models;
using LORVENIA.Bll.Features.Exam.GetCriteriaFile;

namespace LORVENIA.Bll.Features.Criteria.GetCriteriaFile
{
    public sealed class GetCriteriaFileHandler : IRequestHandler<GetCriteriaFileQuery, FileExportResult>
    {
        private readonly IPathService _pathService;
        
        public GetCriteriaFileHandler(IPathService pathService)
        {
            _pathService = pathService;
        }

        public async Task<FileExportResult> Handle(GetCriteriaFileQuery request, CancellationToken ct)
        {
            var result = new FileExportResult();

            try
            {
                var basePath = request.BasePath ?? _pathService.GetDownloadFolder();
                if (!Directory.Exists(basePath)) Directory.CreateDirectory(basePath);

                string destPath = Path.Combine(basePath, "Критерии оценивания.pdf");

                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                
                await using (Stream? resourceStream = assembly.GetManifestResourceStream("LORVENIA.Bll.Assets.Criteria.pdf"))
                {
                    if (resourceStream == null)
                    {
                        result.Errors.Add("Ресурс 'LORVENIA.Bll.Assets.Criteria.pdf' не найден в сборке. Проверьте имя и Build Action.");
                        return result;
                    }
                    
                    // FileMode.Create replaces an existing file of the same name, so a repeated
                    // export into one folder overwrites the earlier copy; FileShare.None keeps
                    // other openers out during the write.
                    await using (FileStream fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await resourceStream.CopyToAsync(fileStream, ct);
                    }
                }

                // Set only after the copy completes, so a failed or cancelled copy reaches the
                // catch with FilePath still null.
                result.FilePath = destPath;
                result.FileName = "Критерии оценивания.pdf";
            }
            catch (Exception ex)
            {
                result.Errors.Add($"Ошибка выгрузки критериев: {ex.Message}");
            }

            return result;
        }
    }
}
