using LORVENIA.Common.Dto;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Common.Services.Upload;

public interface IUploadInputResolver
{
    /// <summary>
    /// Возвращает список файлов (до N штук) + переводит их во временную папку (если Stream).
    /// </summary>
    Task<IReadOnlyList<ResolvedFile>> ResolveAsync(UnifiedUploadRequest request, string[] allowedExtensions, CancellationToken ct);
}
