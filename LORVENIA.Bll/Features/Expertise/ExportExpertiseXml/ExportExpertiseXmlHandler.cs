using System.Xml.Serialization;
using LORVENIA.Bll.Features.Expertise.ExportExpertiseXml.Models;
using LORVENIA.Common.Dto;
using LORVENIA.Common.Services.Paths;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertise.ExportExpertiseXml;

/// <summary>
/// Writes the package's results as an .is9m file (ExpertiseExportDto XML) for the management side.
/// Failures come back in Errors.
/// </summary>
public sealed class ExportExpertiseXmlHandler(Is9DbContext db, IPathService pathService, ILogger<ExportExpertiseXmlHandler> logger)
    : IRequestHandler<ExportExpertiseXmlQuery, ExportExpertiseXmlResult>
{
    /// <summary>
    /// A missing package gives one error and no file. Any later failure is logged and returned in
    /// Errors, with FilePath and FileName left unset.
    /// </summary>
    public async Task<ExportExpertiseXmlResult> Handle(ExportExpertiseXmlQuery request, CancellationToken ct)
    {
        var result = new ExportExpertiseXmlResult();

        var package = await db.ExpertisePackages
            .AsNoTracking()
            .Include(p => p.Expert)
            .Include(p => p.Exam).ThenInclude(e => e.Participants).ThenInclude(p => p.Marks)
            .Include(p => p.Exam).ThenInclude(e => e.Participants).ThenInclude(p => p.Variant)
            .FirstOrDefaultAsync(p => p.Id == request.ExpertisePackageId, ct);

        if (package == null)
        {
            result.Errors.Add("Пакет экспертизы не найден.");
            return result;
        }

        try
        {
            // Marks go to C01, C02 … in the order of the criteria ids.
            var criteriaIds = await db.Criterias.OrderBy(c => c.Id).Select(c => c.Id).ToListAsync(ct);
            // Participants are ordered by last name. A missing ReviewTimeSeconds, a missing or
            // non-numeric variant value, and an absent or null mark each become 0.
            var dto = new ExpertiseExportDto
            {
                ExamId = package.Exam.ExternalId,
                ExpertisePackageId = package.Id,
                Participants = [.. package.Exam.Participants.OrderBy(p => p.LastName).Select(p => new ExpertiseParticipantExportDto
                {
                    ParticipantId = p.GlobalId,
                    ExpertiseDuration = p.ReviewTimeSeconds ?? 0,
                    VariantNumber = int.TryParse(p.Variant?.Value, out var variant) ? variant : 0,
                    Score = BuildScore(criteriaIds.Select(id => p.Marks.FirstOrDefault(m => m.CriteriaId == id)?.Value ?? 0).ToList())
                })]
            };

            // An empty or whitespace BasePath falls back to the download folder. CreateDirectory
            // does nothing when the folder already exists.
            var basePath = string.IsNullOrWhiteSpace(request.BasePath) ? pathService.GetDownloadFolder() : request.BasePath;
            Directory.CreateDirectory(basePath);

            // The local time, to the second, keeps repeated exports apart. A second export with
            // the same name in the same second overwrites the first, since FileMode.Create
            // truncates.
            var fileName = $"{package.Expert.LastName}_{package.Exam.ExamDate:dd-MM-yyyy}_{DateTime.Now:yyyyMMdd_HHmmss}.is9m";
            var fullPath = Path.Combine(basePath, fileName);
            await using (var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                new XmlSerializer(typeof(ExpertiseExportDto)).Serialize(fs, dto);
            }

            result.FilePath = fullPath;
            result.FileName = fileName;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ошибка экспорта результатов экспертизы {PackageId}", request.ExpertisePackageId);
            result.Errors.Add($"Ошибка экспорта результатов: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Value i goes to property C{i+1:D2}: index 0 to C01, index 11 to C12. An index with no
    /// matching property is skipped, so values beyond the last C property are dropped.
    /// </summary>
    private static ExpertiseScoreDto BuildScore(IReadOnlyList<int> values)
    {
        var score = new ExpertiseScoreDto();
        for (var i = 0; i < values.Count; i++)
            typeof(ExpertiseScoreDto).GetProperty($"C{i + 1:D2}")?.SetValue(score, values[i]);
        return score;
    }
}
