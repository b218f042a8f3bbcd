/*
 * Turns an upload request into a list of readable files. UnifiedUploadRequestBinder builds a
 * UnifiedUploadRequest from either multipart form data or a JSON body. In form data, paths may
 * arrive as repeated fields or as one JSON array. UploadInputResolver then filters the uploaded
 * files and the server-side paths by extension and drops duplicates. Each result is wrapped in a
 * ResolvedFile whose OpenRead opens the content only when called. If nothing is left, the resolver
 * throws a validation error.
 */
using LORVENIA.Common.Dto;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using System.Text.Json;

namespace LORVENIA.Common.Services.Upload;

#nullable disable
/// <summary>
/// Disposal does nothing, so each stream returned by OpenRead belongs to the caller to dispose.
/// </summary>
public sealed class ResolvedFile : IAsyncDisposable, IDisposable
{
    public required string FileName { get; init; }
    public required string FullName { get; init; }
    public required Func<Stream> OpenRead { get; init; }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    public void Dispose() { }
}

public class UnifiedUploadRequestBinder : IModelBinder
{
    /// <summary>
    /// Case-insensitive, so JSON bodies bind whatever the casing of their property names.
    /// </summary>
    private readonly JsonSerializerOptions jsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public async Task BindModelAsync(ModelBindingContext ctx)
    {
        var req = ctx.HttpContext.Request;

        // Form requests return inside this branch, so the JSON branch below is reached only when
        // the body is not a form.
        if (req.HasFormContentType)
        {
            var form = await req.ReadFormAsync();

            // 1) Файлы: все файлы формы
            var files = form.Files?.ToList() ?? [];

            var paths = new List<string>();

            // 2) paths может прийти как:
            //    - несколько полей "paths" (каждое — path),
            //    - ОДНА строка "paths" с JSON-массивом.
            if (form.TryGetValue("paths", out StringValues pathStrings))
            {
                foreach (var s in pathStrings)
                {
                    if (string.IsNullOrWhiteSpace(s)) continue;

                    // A value starting with '[' is read as a whole array, so '["a","b"]' adds a
                    // and b, and any blank entries inside it are dropped.
                    if (s.StartsWith('['))
                    {
                        // Строка содержит целый JSON-массив — распарсим и вольём
                        List<string> arr = JsonSerializer.Deserialize<List<string>>(s);
                        if (arr is not null) paths.AddRange(arr.Where(x => !string.IsNullOrWhiteSpace(x)));
                    }
                    else
                    {
                        // Одиночный путь
                        paths.Add(s);
                    }
                }
            }

            // An empty paths list becomes null, so the resolver sees no paths at all.
            ctx.Result = ModelBindingResult.Success(new UnifiedUploadRequest
            {
                Files = files,
                Paths = paths.Count > 0 ? paths : null
            });
            return;
        }

        // JSON-фоллбэк
        if (req.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true)
        {
            using StreamReader reader = new(req.Body, leaveOpen: true);
            string json = await reader.ReadToEndAsync();
            // Rewinds the body so that later readers start from the beginning again.
            req.Body.Position = 0;

            UnifiedUploadRequest dto = JsonSerializer.Deserialize<UnifiedUploadRequest>(json, jsonSerializerOptions);
            ctx.Result = ModelBindingResult.Success(dto ?? new UnifiedUploadRequest());
        }
        else
        {
            // Any other content type binds to an empty request instead of failing, and the
            // resolver then throws because it finds no files.
            ctx.Result = ModelBindingResult.Success(new UnifiedUploadRequest());
        }
    }
}

public sealed class UploadInputResolver : IUploadInputResolver
{
    /// <summary>
    /// Uploads are taken first, then paths, and results keep input order. Allowed extensions are
    /// normalized, so ["PDF", ".Xml"] becomes {".pdf", ".xml"}. An empty list lets every file
    /// through.
    /// </summary>
    public Task<IReadOnlyList<ResolvedFile>> ResolveAsync(UnifiedUploadRequest request, string[] allowedExtensions, CancellationToken ct)
    {
        HashSet<string> allowed = (allowedExtensions ?? [])
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(NormalizeExtension)
            .ToHashSet();

        List<ResolvedFile> results = [];
        // One set serves both sources: uploads add bare names and paths add full paths, all
        // compared ignoring case.
        HashSet<string> duplicateGuard = new(StringComparer.OrdinalIgnoreCase);

        if (request.Files is { Count: > 0 })
        {
            foreach (IFormFile f in request.Files)
            {
                if (f is null) continue;

                string nameOnly = f.FileName ?? string.Empty;

                if (!PassExt(nameOnly, allowed)) continue;           // ← расширение по имени
                if (!duplicateGuard.Add(nameOnly)) continue;         // ← дедуп по имени, пути-то нет

                results.Add(new ResolvedFile
                {
                    FileName = Path.GetFileName(nameOnly),
                    FullName = nameOnly,
                    OpenRead = () => f.OpenReadStream()
                });
            }
        }

        if (request.Paths is { Count: > 0 })
        {
            foreach (string raw in request.Paths.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                // Директория → все файлы внутри
                if (Directory.Exists(raw))
                {
                    IEnumerable<string> files;

                    // перечисление может упасть при некорректных символах — обернём
                    try
                    {
                        // Only the top level is listed, so files in subdirectories are ignored.
                        files = Directory.EnumerateFiles(raw, "*", SearchOption.TopDirectoryOnly);
                    }
                    catch
                    {
                        // Если совсем всё плохо — просто пропускаем эту директорию
                        continue;
                    }

                    foreach (string path in files)
                    {
                        if (!PassExt(path, allowed)) continue;
                        // Skips entries that vanished between enumeration and this check.
                        if (!File.Exists(path)) continue;

                        if (!duplicateGuard.Add(path)) continue;

                        results.Add(new ResolvedFile
                        {
                            FileName = Path.GetFileName(path),
                            FullName = path,
                            OpenRead = () => File.OpenRead(path)
                        });
                    }
                    // A path that is a directory is never also handled as a single file.
                    continue;
                }

                // Одиночный файл
                if (File.Exists(raw))
                {
                    if (!PassExt(raw, allowed)) continue;
                    if (!duplicateGuard.Add(raw)) continue;

                    results.Add(new ResolvedFile
                    {
                        FileName = Path.GetFileName(raw),
                        FullName = raw,
                        OpenRead = () => File.OpenRead(raw)
                    });
                }

                // Если указан путь, которого нет — просто пропускаем
            }
        }

        // The message lists the extensions exactly as passed in, not in normalized form.
        if (results.Count == 0)
        {
            throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>($"Не найдено ни одного подходящего файла ({string.Join(',', allowedExtensions ?? [])}).");
        }

        return Task.FromResult<IReadOnlyList<ResolvedFile>>(results);
    }

    private static bool PassExt(string pathOrName, HashSet<string> allowed)
    {
        // An empty allowed set means no filtering.
        if (allowed.Count == 0) return true;
        // A name with no extension normalizes to an empty string, which never matches because
        // blank entries were removed from the allowed set.
        string ext = NormalizeExtension(Path.GetExtension(pathOrName));
        return allowed.Contains(ext);
    }

    internal static string NormalizeExtension(string ext)
    {
        if (string.IsNullOrWhiteSpace(ext)) return string.Empty;
        // For example, 'PDF' becomes '.pdf' and '.Xml' becomes '.xml'.
        return ext.StartsWith('.') ? ext.ToLowerInvariant() : "." + ext.ToLowerInvariant();
    }
}
