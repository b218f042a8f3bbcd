/*
 * Builds a PDF list of one exam's participants who have audio, saves it to a folder and returns
 * either the file path and name or error messages. Handle loads the exam and reads the participant
 * rows in one database query. It then formats and sorts the rows in memory and lays them out as a
 * single QuestPDF document. The PDF is rendered to a .tmp file next to the target and moved into
 * place only after rendering succeeds, so a failed render leaves any earlier file intact. Failures
 * go into Errors instead of being thrown.
 */
using MediatR;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using LORVENIA.Bll.Features.Exams.ExportResultPdf.Models;
using LORVENIA.Common.Dal.Extensions;
using LORVENIA.Common.Services.Paths;

namespace LORVENIA.Bll.Features.Exams.ExportResultPdf
{
	public sealed class GetExamExportResultPdfHandler
		: IRequestHandler<GetExamExportResultPdf, ExportPdfResult>
	{
		private readonly Is9DbContext _db;
		private readonly IPathService _pathService;

		public GetExamExportResultPdfHandler(Is9DbContext db, IPathService pathService)
		{
			_db = db;
			_pathService = pathService;
		}

		/// <summary>
		/// Every path returns the same result object, so callers must check Errors; FilePath and
		/// FileName are set only after the move succeeds. The token is passed only to the two
		/// database queries, not to PDF rendering.
		/// </summary>
		public async Task<ExportPdfResult> Handle(GetExamExportResultPdf request, CancellationToken ct)
		{
			var res = new ExportPdfResult();

			var exam = await _db.Exams.AsNoTracking()
				.FirstOrDefaultAsync(x => x.Id == request.ExamId, ct);

			if (exam is null)
			{
				res.Errors.Add("Дата ИС-9 не найдена.");
				return res;
			}

			// Подготовка строк данных для PDF (ФИО, Класс, Длина, ID записи, Начало, Окончание)
			// Только участники, у которых есть запись.
			var rows = await (from p in _db.Participants.AsNoTracking()
							  where p.ExamId == exam.Id && p.HasAudio
							  select new
							  {
								  // Null name parts become empty strings, so BuildFio never gets
								  // nulls. LengthSec uses the stored AnswerLength, taken as
								  // seconds, when it has one. Otherwise it is the time between
								  // start and finish: 10:00:00 to 10:02:05 gives 125 seconds. If
								  // either timestamp is missing it stays null and the cell is left
								  // blank.
								  LastName = p.LastName ?? "",
								  FirstName = p.FirstName ?? "",
								  Middle = p.MiddleName ?? "",
								  Class = p.Class,
								  GlobalId = p.GlobalId,
								  LengthSec =
									  p.AnswerLength != null
										  ? (double?)p.AnswerLength
										  : (p.AnswerStartedAt != null && p.AnswerFinishedAt != null
												? (double?)(p.AnswerFinishedAt!.Value - p.AnswerStartedAt!.Value).TotalSeconds
												: null),
								  StartMs = p.AnswerStartMs,
								  EndMs = p.AnswerEndMs
							  })
				.ToListAsync(ct);

			// Формирование пути вывода
			var basePath = request.BasePath ?? _pathService.GetDownloadFolder();

			// CreateDirectory also creates any missing parent folders, so a nested BasePath works.
			if (!Directory.Exists(basePath))
				Directory.CreateDirectory(basePath);

			// The auditorium number is padded to four digits (7 becomes 0007) and the date is
			// written as yyyyMMdd. The name is therefore the same for each export of one exam, and
			// a new export replaces the earlier file.
			var fileName = $"Ведомость проведения ИС-9 {exam.ExamDate:yyyyMMdd} Ауд {exam.AuditoriumNumber:0000}.pdf";
			var path = Path.Combine(basePath, fileName);

			// Генерация с записью во временный файл
			var tmpPath = path + ".tmp";

			try
			{
				// This projection runs in memory after ToListAsync. The ru-RU comparer ignores
				// case, and the row numbers written later follow this order.
				var sorted = rows.Select(x => new
				{
					Fio = StringExtensions.BuildFio(x.LastName, x.FirstName, x.Middle),
					Class = x.Class,
					Length = FormatDuration(x.LengthSec),
					AudioId = x.GlobalId.ToString(),
					Start = x.StartMs.HasValue ? MsToHms(x.StartMs.Value) : null,
					End = x.EndMs.HasValue ? MsToHms(x.EndMs.Value) : null,
				})
					// в алфавитном порядке (RU)
					.OrderBy(x => x.Fio, StringComparer.Create(new System.Globalization.CultureInfo("ru-RU"), ignoreCase: true))
					.ToList();

				var examDate = exam.ExamDate.ToString("dd.MM.yyyy");

				var titleStyle = TextStyle.Default
					.FontFamily("Arial")
					.FontSize(16)
					.Bold()
					.FontColor(Colors.Black);

				var subTitleStyle = TextStyle.Default
					.FontFamily("Arial")
					.FontSize(14)
					.Underline()
					.FontColor(Colors.Black);

				var cellStyle = TextStyle.Default
					.FontFamily("Arial")
					.FontSize(10);

				// There is one page definition; QuestPDF continues the table onto more A4 pages as
				// needed.
				Document.Create(container =>
				{
					container.Page(page =>
					{
						page.Size(PageSizes.A4);
						page.Margin(32);
						page.DefaultTextStyle(cellStyle);

						page.Header().Column(col =>
						{
							col.Item().AlignCenter().Text("Ведомость проведения итогового собеседования " + examDate).Style(titleStyle);
							col.Item().PaddingVertical(4);
							col.Item().AlignCenter().Text($"Аудитория {exam.AuditoriumNumber:0000}").Style(subTitleStyle);
							col.Item().PaddingVertical(8);
						});

						page.Content().Element(e =>
						{
							e.Table(t =>
							{
								// The number column is fixed at 28 points. The remaining width is
								// shared by weights 3:1:2:2:2:2, so the name column gets a quarter
								// of it.
								t.ColumnsDefinition(c =>
								{
									c.ConstantColumn(28); // №
									c.RelativeColumn(3); // ФИО
									c.RelativeColumn(1); // Класс
									c.RelativeColumn(2); // Начало (потоковая)
									c.RelativeColumn(2); // Окончание (потоковая)
									c.RelativeColumn(2); // Длина аудиозаписи
									c.RelativeColumn(2); // ID аудиозаписи
								});

								// шапка
								t.Header(h =>
								{
									h.Cell().Element(HeaderCell).Text("№").Style(cellStyle.Bold());
									h.Cell().Element(HeaderCell).Text("ФИО участника").Style(cellStyle.Bold());
									h.Cell().Element(HeaderCell).Text("Класс").Style(cellStyle.Bold());
									h.Cell().Element(HeaderCell).Text("Начало записи").Style(cellStyle.Bold());
									h.Cell().Element(HeaderCell).Text("Окончание записи").Style(cellStyle.Bold());
									h.Cell().Element(HeaderCell).Text("Длина аудиозаписи").Style(cellStyle.Bold());
									h.Cell().Element(HeaderCell).Text("ID аудиозаписи").Style(cellStyle.Bold());
								});

								// Cells fill the table left to right. Each row must add exactly
								// seven cells in the column order above, or every later cell
								// shifts. The number is the row's position in the sorted list, not
								// a database id.
								for (var i = 0; i < sorted.Count; i++)
								{
									var r = sorted[i];
									t.Cell().Element(BodyCell).Text((i + 1).ToString());
									t.Cell().Element(BodyCell).Text(r.Fio);
									t.Cell().Element(BodyCell).Text(r.Class ?? "");
									t.Cell().Element(BodyCell).Text(r.Start ?? "");
									t.Cell().Element(BodyCell).Text(r.End ?? "");
									t.Cell().Element(BodyCell).Text(r.Length ?? "");
									t.Cell().Element(BodyCell).Text(r.AudioId);
								}

								static IContainer HeaderCell(IContainer c) =>
									c.Border(1).Background(Colors.Grey.Lighten3)
										.PaddingVertical(4).PaddingHorizontal(6);

								static IContainer BodyCell(IContainer c) =>
									c.Border(1).PaddingVertical(4).PaddingHorizontal(6);
							});
						});

						page.Footer().AlignCenter().Text("");
					});
				}).GeneratePdf(tmpPath);

				// The old file is removed only after the new PDF is fully rendered, because
				// File.Move without overwrite throws if the target exists.
				if (System.IO.File.Exists(path))
					System.IO.File.Delete(path);

				System.IO.File.Move(tmpPath, path);

				res.FilePath = path;
				res.FileName = fileName;
			}
			catch (Exception ex)
			{
				// Errors during cleanup are swallowed so that the original exception's message is
				// the one reported.
				if (System.IO.File.Exists(tmpPath))
				{
					try
					{
						System.IO.File.Delete(tmpPath);
					}
					catch
					{
						// ignore
					}
				}

				res.Errors.Add($"Ошибка генерации ведомости: {ex.Message}");
			}

			return res;
		}

		/// <summary>
		/// Zero, negative or missing lengths give null, which shows as an empty cell. Seconds round
		/// half away from zero and minutes are not capped at 59: 125.5 gives "02:06" and 3700 gives
		/// "61:40".
		/// </summary>
		private static string? FormatDuration(double? seconds)
		{
			if (seconds is null || seconds <= 0) return null;
			var total = (int)Math.Round(seconds.Value, MidpointRounding.AwayFromZero);
			var mm = total / 60;
			var ss = total % 60;
			return $"{mm:D2}:{ss:D2}";
		}

		private static string MsToHms(long ms)
		{
			var t = TimeSpan.FromMilliseconds(ms);
			// Hours come from TotalHours, so they keep counting past a day: 3,723,000 ms gives
			// "01:02:03" and 90,061,000 ms gives "25:01:01".
			return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
		}
	}
}
