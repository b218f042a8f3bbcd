/*
 * Imports an expert's results file for an exam. The path and extension are checked first, then the
 * XML is deserialized into ExpertiseExportDto. Both the file and the stored expertise package must
 * belong to the requested exam. Matching participants then get their duration, variant and
 * per-criterion marks updated. All edits are written by one SaveChangesAsync inside a transaction,
 * and the counts of updated participants and marks are returned.
 */
using LORVENIA.Bll.Features.Models;
using LORVENIA.Common.Dto;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Xml.Serialization;

namespace LORVENIA.Bll.Features.Expertises.ImportResult;

/// <summary>
/// Carries the exam the caller selected and the file path; the handler rejects a file whose exam
/// differs from ExamId.
/// </summary>
public sealed record ImportExpertiseResultsCommand(Guid ExamId, string Path)
: IRequest<ImportExpertiseResultsResponse>;

/// <summary>
/// Entities loaded through db are tracked, so edits made to them in Handle are written by its
/// single SaveChangesAsync call.
/// </summary>
public sealed class ImportExpertiseResultsHandler(
	Is9DbContext db,
	ILogger<ImportExpertiseResultsHandler> logger
) : IRequestHandler<ImportExpertiseResultsCommand, ImportExpertiseResultsResponse>
{
	public async Task<ImportExpertiseResultsResponse> Handle(
		ImportExpertiseResultsCommand request,
		CancellationToken ct
	)
	{
		// Runs before File.Exists, so a blank or whitespace path gets its own message instead of a
		// not-found error.
		if (string.IsNullOrWhiteSpace(request.Path))
		{
			logger.LogWarning("Файл с результатами не указан (путь пустой).");
			throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>(
				"Файл с результатами не указан (путь пустой).");
		}

		if (!File.Exists(request.Path))
		{
			logger.LogWarning("Файл с результатами не найден: {Path}", request.Path);
			throw ErrorRegistry.Common.System.ValidationError.Throw<ValidationException>(
				"Файл с результатами не найден: " + request.Path);
		}

		// GetExtension keeps the dot, so "results.IS9M" yields ".IS9M", which passes because the
		// comparisons below ignore case.
		var ext = Path.GetExtension(request.Path);

		if (!ext.Equals(".is9m", StringComparison.OrdinalIgnoreCase) &&
			!ext.Equals(".xml", StringComparison.OrdinalIgnoreCase))
		{
			logger.LogWarning(
				"Ожидается файл результатов .is9m (XML). Расширение файла: {ext}", ext);
			throw ErrorRegistry.Common.System.ValidationError
				.Throw<ValidationException>("Ожидается файл результатов .is9m (XML).");
		}

		ExpertiseExportDto payload;

		try
		{
			// FileShare.Read lets other readers open the file at the same time; the stream is
			// disposed when the try block ends.
			await using var stream = File.Open(
				request.Path,
				FileMode.Open,
				FileAccess.Read,
				FileShare.Read
			);

			var serializer = new XmlSerializer(typeof(ExpertiseExportDto));

			payload = (ExpertiseExportDto)serializer.Deserialize(stream)!;
		}
		catch (Exception ex)
		{
			// Any failure, from opening the file to malformed XML, is logged with its exception
			// and reaches the caller as one conflict error.
			logger.LogError(ex, "Не удалось прочитать или разобрать XML результатов.");
			throw ErrorRegistry.Common.System.ReadXmlError.Throw<ConflictException>();
		}

		// The file's exam id is checked before any database query, so a file for another exam
		// never reaches the database.
		if (payload.ExamId != request.ExamId)
		{
			logger.LogWarning(
				"Дата ИС-9 в пакете результатов экспертизы не совпадает с выбранной датой. " +
				"В файле: {payloadExamId}, выбрано : {examId}",
				payload.ExamId,
				request.ExamId
			);
			throw ErrorRegistry.Management.Exam.InvalidDate.Throw<ConflictException>();
		}

		// Marks are loaded with the participants so the loop can find existing marks and update
		// them instead of adding duplicates.
		var package = await db.ExpertisePackages
			.Include(x => x.Exam)
			.ThenInclude(e => e.Participants)
			.ThenInclude(p => p.Marks)
			.Include(x => x.Exam)
			.ThenInclude(e => e.ExamVariants)
			.Include(x => x.Expert)
			.FirstOrDefaultAsync(x => x.Id == payload.ExpertisePackageId, ct);

		if (package == null)
		{
			logger.LogWarning("Результаты экспертизы не соответствуют архиву эксперта.");
			throw ErrorRegistry.Management.Package.NotFound.Throw<NotFoundException>();
		}

		// The stored package must also belong to the requested exam, because the file's exam id
		// and package id are checked separately.
		if (package.ExamId != request.ExamId)
		{
			logger.LogWarning("Дата ИС-9 в архиве эксперта не совпадает с выбранной датой.");
			throw ErrorRegistry.Management.Exam.InvalidDate.Throw<ConflictException>();
		}

		// Ordering by Id fixes which score property each criterion reads: the first reads C01, the
		// second C02, and so on.
		var criteria = await db.Criterias.OrderBy(c => c.Id).ToListAsync(ct);

		// Keys are the stored Value strings; ToDictionary throws if two variants share a value, as
		// it does for duplicate participant GlobalIds.
		var variantLookup = package.Exam.ExamVariants.ToDictionary(v => v.Value, v => v.Id);

		var participantsByGlobalId = package.Exam.Participants
			.ToDictionary(p => p.GlobalId);

		var participantsById = package.Exam.Participants
			.ToDictionary(p => p.Id);

		var updatedParticipants = 0;
		var upsertedMarks = 0;

		// Begun after all reads; every change below is saved by one SaveChangesAsync and committed
		// together.
		await using var tx = await db.Database.BeginTransactionAsync(ct);

		foreach (var dto in payload.Participants)
		{
			Participant? participant = null;

			// Participants are matched only by GlobalId; file entries without a match are skipped
			// and are not counted.
			if (participantsByGlobalId.TryGetValue(dto.ParticipantId, out var byGlobal))
				participant = byGlobal;

			if (participant == null)
				continue;

			participant.ExpertiseDuration = dto.ExpertiseDuration;

			// VariantNumber 3 looks up "3"; when no variant has that value, the existing VariantId
			// stays. Zero or a negative number clears it.
			if (dto.VariantNumber > 0)
			{
				var key = dto.VariantNumber.ToString();
				if (variantLookup.TryGetValue(key, out var variantId))
					participant.VariantId = variantId;
			}
			else
				participant.VariantId = null;

			if (dto.Score != null)
			{
				for (var i = 0; i < criteria.Count; i++)
				{
					var crit = criteria[i];

					// D2 pads to two digits: i = 0 gives "C01", i = 9 gives "C10".
					var propName = $"C{i + 1:D2}";
					var prop = dto.Score.GetType().GetProperty(propName);

					// When the score type has no property for this criterion, the stored mark is
					// left unchanged.
					if (prop == null)
						continue;

					// A null value, or a property value that is not an int, is stored as 0.
					var value = prop.GetValue(dto.Score) as int? ?? 0;

					// A missing mark is added and counted; an existing mark is counted only when
					// its value changes, so re-importing the same file counts zero marks.
					var mark = participant.Marks.FirstOrDefault(m => m.CriteriaId == crit.Id);
					if (mark == null)
					{
						mark = new ParticipantMark
						{
							ParticipantId = participant.Id,
							CriteriaId = crit.Id,
							Value = value
						};

						db.ParticipantMarks.Add(mark);
						upsertedMarks++;
					}
					else if (mark.Value != value)
					{
						mark.Value = value;
						upsertedMarks++;
					}
				}

				// Set whenever a score block is present, even if no mark changed.
				participant.ResultUploadedAt = DateTime.Now;
			}

			// Counted for every matched participant, whether or not it had a score block.
			updatedParticipants++;
		}

		package.ResultImportedAt = DateTime.Now;
		// Saves the participant, mark and package changes, including the package import time set
		// just above.
		await db.SaveChangesAsync(ct);

		await tx.CommitAsync(ct);

		// Stored times come from DateTime.Now, while the response carries DateTime.UtcNow.
		return new ImportExpertiseResultsResponse(
			package.Id,
			updatedParticipants,
			upsertedMarks,
			DateTime.UtcNow
		);
	}
}
