/*
 * Answers GetExpertiseDetailsQuery with one package's full details: it loads the package through
 * the repository, builds waveform peaks for the package folder when the exam has no stored
 * participant audio yet, then copies the package, expert, exam, participants, marks and variants
 * into an ExpertiseDetailsDto. An unknown id gives null. Any exception in these steps is logged
 * and replaced with a not-found error.
 */
using LORVENIA.Bll.Features.Expertise.GetById.Models;
using LORVENIA.Bll.Services.Audio;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using LORVENIA.Dal.Repositories.Interfaces;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LORVENIA.Bll.Features.Expertise.GetById;

public class GetExpertiseDetailsHandler(Is9DbContext db, Common.Services.Paths.IPathService pathService, IParticipantAudioPeaksService peaksService, IExpertisePackageRepository repository, ILogger<GetExpertiseDetailsHandler> logger)
    : IRequestHandler<GetExpertiseDetailsQuery, ExpertiseDetailsDto?>
{
    /// <summary>
    /// The peaks step runs before mapping, so its side effects on the database and files happen
    /// even if the caller only reads. ActiveAudioId is the first audio flagged IsActive, or null
    /// when none is.
    /// </summary>
    public async Task<ExpertiseDetailsDto?> Handle(GetExpertiseDetailsQuery request, CancellationToken cancellationToken)
    {
        try
        {
            var package = await repository.GetByIdAsync(request.Id, cancellationToken);
            // Missing package returns null rather than throwing, unlike the catch below.
            if (package == null)
                return null;

            var exam = package.Exam;

            // Ленивое экспертное заполнение пиков формы волны только при первом входе в пакет
            var alreadyPreparedAudio = await db.Set<Dal.Models.ParticipantAudio>()
                .AnyAsync(a => a.Participant.ExamId == exam.Id, cancellationToken);
            // The check covers any participant of the exam, so a single existing audio row, even
            // for one of several participants, skips building for the whole package.
            if (!alreadyPreparedAudio)
            {
                var folder = pathService.GetExpertisePackageFolder(package.Id);
                // Both the package id and exam id are passed along with the folder resolved by
                // pathService for that package.
                await peaksService.BuildPeaksForPackageFolderAsync(package.Id, package.Exam.Id, folder, cancellationToken);
            }

            // Маппинг на DTO
            return new ExpertiseDetailsDto
            {
                ExpertisePackageId = package.Id,
                IssueDate = package.IssueDate,
                LastSaveDateTime = package.LastSaveDateTime,
                Expert = new ExpertDto
                {
                    Id = package.Expert.Id,
                    FirstName = package.Expert.FirstName,
                    MiddleName = package.Expert.MiddleName,
                    LastName = package.Expert.LastName
                },
                Exam = new ExamDto
                {
                    Id = exam.Id,
                    Region = exam.Region,
                    Ppe = exam.Ppe,
                    Msu = exam.Msu,
                    SubjectCode = exam.SubjectCode,
                    SubjectName = exam.SubjectName,
                    ExamDate = exam.ExamDate,
                    Participants = exam.Participants.Select(p => new ParticipantDto
                    {
                    Id = p.Id,
                    FirstName = p.FirstName,
                    LastName = p.LastName,
                    MiddleName = p.MiddleName,
                    Class = p.Class,
                    Auditory = p.Auditory,
                    IsOvz = p.IsOvz,
                    RegNumber = p.RegNumber,
                    WorkMissed = p.WorkMissed,
                    WorkStatus = p.WorkStatus,
                    CheckStarted = p.CheckStarted,
                    CheckCompleted = p.CheckCompleted,
                    ReviewTime = p.ReviewTimeSeconds,
                    VariantId = p.VariantId,
                    IsManualAudioUploaded = p.IsManualAudioUploaded,
                    ManualAudioFileName = p.ManualAudioFileName,
                    ActiveAudioId = p.Audios.FirstOrDefault(x => x.IsActive)?.Id,
                    ExternalId = p.GlobalId,
                    Marks = p.Marks.Select(m => new ParticipantMarkDto
                    {
                        Id = m.Id,
                        CriteriaId = m.CriteriaId,
                        Value = m.Value
                    }).ToList()
                }).ToList(),
                    Variants = exam.Variants.Select(v => new VariantDto
                    {
                        Id = v.Id,
                        Value = v.Value
                    }).ToList()
                }
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Не удалось получить информацию об экспертизе.");
            // Every failure, including a failed peaks build or cancellation, reaches the caller as
            // the package NotFound error; the original exception is only in the log.
            throw Common.ErrorHandling.ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Expertise.Package.NotFound);
        }
    }
}
