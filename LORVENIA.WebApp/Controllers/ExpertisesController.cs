/*
 * Serves the expertise HTTP API under api/expertises, where most actions wrap the route or body
 * values in a MediatR request and map the handler's answer onto a status code. The two audio
 * endpoints read the database directly instead. The file endpoint resolves a disk path through the
 * chain audio, participant, exam, expertise package and package folder, then streams the file. The
 * peaks endpoint decodes a stored binary blob of waveform peaks into floats. Beyond the three
 * injected services, the actions share no state and need no call order.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using LORVENIA.Bll.Features.Expertise.Upload;
using LORVENIA.Bll.Features.Expertise.GetAll;
using LORVENIA.Bll.Features.Expertise.GetById;
using LORVENIA.Bll.Features.Expertise.DeleteById;
using LORVENIA.Bll.Features.Expertise.StartCheck;
using LORVENIA.Common.Services.Paths;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using LORVENIA.Bll.Features.Expertise.ExportExpertiseXml.Models;
using LORVENIA.Bll.Features.Expertise.ExportExpertiseXml;
using LORVENIA.Bll.Features.Expertise.UploadAudioManual;
using LORVENIA.Bll.Features.Expertise.DeleteManualAudio;
using System.Buffers.Binary;

namespace LORVENIA.WebApp.Controllers
{
    /// <summary>
    /// ApiController makes ASP.NET Core answer 400 on its own when a bound body fails model
    /// validation, before the action runs.
    /// </summary>
    [ApiController]
    [Route("api/expertises")]
    public class ExpertisesController : ControllerBase
    {
        /// <summary>
        /// Carries each command or query to its registered handler, so every action except the two
        /// audio reads holds no business logic of its own.
        /// </summary>
        private readonly IMediator _mediator;
        private readonly IPathService _pathService;
        /// <summary>
        /// Only GetAudioPathByAudioId and GetPeaksByAudioId use this context, and only for
        /// no-tracking reads.
        /// </summary>
        private readonly Is9DbContext _db;
        public ExpertisesController(IMediator mediator, IPathService pathService, Is9DbContext db)
        {
            _mediator = mediator;
            _pathService = pathService;
            _db = db;
        }

        [HttpPost("upload-expertise-package")]
        public async Task<IActionResult> UploadExpertisePackage(
            [FromBody] UploadExpertisePackageCommand request)
        {
            var result = await _mediator.Send(request);
            return Ok(new { UploadedExpertiseId = result.UploadedExpertiseId });
        }

        [HttpGet]
        public async Task<IActionResult> GetAllExpertises(CancellationToken cancellationToken)
        {
            var result = await _mediator.Send(new GetExpertiseListQuery(), cancellationToken);
            return Ok(result);
        }

        [HttpGet("{id:guid}")]
        public async Task<IActionResult> GetExpertiseDetails(Guid id, CancellationToken cancellationToken)
        {
            var result = await _mediator.Send(
                new GetExpertiseDetailsQuery(id),
                cancellationToken);

            // The details handler yields null for an unknown id, which becomes a 404 with no body.
            return result == null ? NotFound() : Ok(result);
        }

        [HttpGet("delete/{id:guid}")]
        public async Task<IActionResult> DeleteById(Guid id, CancellationToken cancellationToken)
        {
            // Await rethrows any exception from the handler, so a bare 200 means the command
            // finished.
            await _mediator.Send(new DeleteExpertiseByIdCommand(id), cancellationToken);
            return Ok();
        }

        [HttpGet("startCheck/{id:guid}")]
        public async Task<IActionResult> StartCheck(Guid id, CancellationToken cancellationToken)
        {
            await _mediator.Send(new StartCheckRequest(id), cancellationToken);
            return Ok();
        }

        [HttpGet("audios/{audioId:guid}/file")]
        public async Task<IActionResult> GetAudioFileByAudioId(Guid audioId, CancellationToken ct)
        {
            // On failure, problem holds a ready 404 with a message and fullPath is null, so the
            // null-forgiving operators below are reached only on success.
            var (ok, problem, fullPath) = await GetAudioPathByAudioId(audioId, ct);
            if (!ok)
                return problem!;

            // With ReadWrite and Delete sharing, other writers or deleters are not blocked while
            // the file streams, and the FileStreamResult disposes the stream after the response.
            var stream = new FileStream(
                fullPath!,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // Range processing lets a player seek by requesting byte ranges, which are answered
            // with 206 Partial Content.
            return File(stream, "audio/webm", enableRangeProcessing: true);
        }

        /// <summary>
        /// Each lookup narrows to the next key, and the first missing link ends the search with its
        /// own 404 message.
        /// </summary>
        private async Task<(bool ok, IActionResult? problem, string? fullPath)> GetAudioPathByAudioId(Guid audioId, CancellationToken ct)
        {
            var audio = await _db.Set<ParticipantAudio>()
                .AsNoTracking()
                .Where(a => a.Id == audioId)
                .Select(a => new { a.Id, a.ParticipantId, a.RelativePath })
                .FirstOrDefaultAsync(ct);

            if (audio == null)
                return (false, NotFound("Аудио не найдено."), null);

            if (string.IsNullOrWhiteSpace(audio.RelativePath))
                return (false, NotFound("У аудио не задан путь."), null);

            var participant = await _db.Participants
                .AsNoTracking()
                .Where(p => p.Id == audio.ParticipantId)
                .Select(p => new { p.Id, p.ExamId })
                .FirstOrDefaultAsync(ct);

            if (participant == null)
                return (false, NotFound("Участник не найден."), null);

            // Selecting a Guid makes FirstOrDefaultAsync return Guid.Empty when no package has
            // this exam, hence the check below. If several match, whichever the database returns
            // first is used.
            var expertiseId = await _db.Set<ExpertisePackage>()
                .AsNoTracking()
                .Where(p => p.Exam.Id == participant.ExamId)
                .Select(p => p.Id)
                .FirstOrDefaultAsync(ct);

            if (expertiseId == Guid.Empty)
                return (false, NotFound("Пакет экспертизы не найден."), null);

            var expertiseFolder = _pathService.GetExpertisePackageFolder(expertiseId);
            if (!Directory.Exists(expertiseFolder))
                return (false, NotFound("Папка экспертизы не найдена."), null);

            // RelativePath is taken as relative to the package folder that the path service builds
            // from the package id.
            var fullPath = Path.Combine(expertiseFolder, audio.RelativePath);
            if (!System.IO.File.Exists(fullPath))
                return (false, NotFound("Файл не найден."), null);

            return (true, null, fullPath);
        }

        [HttpGet("audios/{audioId:guid}/peaks")]
        public async Task<IActionResult> GetPeaksByAudioId(Guid audioId, CancellationToken ct)
        {
            var audio = await _db.Set<ParticipantAudio>()
                .AsNoTracking()
                .Where(a => a.Id == audioId)
                .Select(a => new
                {
                    a.PeaksBlob,
                    a.PeaksSamples,
                    a.DurationSec
                })
                .FirstOrDefaultAsync(ct);

            if (audio == null)
                return NotFound("Audio not found.");

            // The blob, sample count and duration must all be present, otherwise the peaks count
            // as not yet calculated.
            if (audio.PeaksBlob == null || audio.PeaksBlob.Length == 0 || !audio.PeaksSamples.HasValue || !audio.DurationSec.HasValue)
                return NotFound("Peaks not calculated.");

            var samples = audio.PeaksSamples.Value;

            // Each peak takes two bytes, so 1000 samples need a 2000-byte blob, and any other
            // length is treated as corrupt data.
            if (audio.PeaksBlob.Length != samples * 2)
                return StatusCode(StatusCodes.Status500InternalServerError, "Invalid peaks blob length.");

            // Преобразуем bytes -> float[] (0..1) без unsafe
            var result = new float[samples];
            var span = audio.PeaksBlob.AsSpan();
            for (int i = 0; i < samples; i++)
            {
                // Example: bytes 0xFF 0x7F read little-endian as 32767, and 32767 / 65535 gives
                // about 0.49999.
                ushort q = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(i * 2, 2));
                result[i] = q / 65535f;
            }

            // кеш браузера (для одного и того же файла)
            Response.Headers.CacheControl = "public, max-age=31536000, immutable";

            // The body is cached for a year as immutable, so clients holding it will not refetch
            // peaks for this audio id even if they are recalculated.
            return Ok(new
            {
                Peaks = result,
                DurationSec = audio.DurationSec.Value,
                Samples = samples
            });
        }

        [HttpPost("{id}/export")]
        public async Task<ActionResult<ExportExpertiseXmlResult>> ExportXml([FromRoute] Guid id, [FromBody] ExportExpertiseXmlRequest? body, CancellationToken ct)
        {
            // The body is optional, and a missing body passes a null BasePath to the export query.
            var result = await _mediator.Send(new ExportExpertiseXmlQuery(id, body?.BasePath), ct);

            // A failed export still returns the full result object, so the client reads the same
            // shape under 400 as under 200.
            if (!result.IsSuccess)
                return BadRequest(result);

            return Ok(result);
        }

        [HttpPost("upload-manual-audio")]
        public async Task<IActionResult> UploadManualAudio(
            [FromBody] UploadManualAudioCommand request)
        {
            var result = await _mediator.Send(request);
            // Unlike delete-manual-audio, a failure here sends only the error message, wrapped in
            // an object with an error field.
            if (!result.Success) return BadRequest(new { error = result.ErrorMessage });
            return Ok(result);
        }

        [HttpDelete("delete-manual-audio")]
        public async Task<IActionResult> DeleteManualAudio(
            [FromBody] DeleteManualAudioCommand request)
        {
            var result = await _mediator.Send(request);
            if (!result.Success) return BadRequest(result);
            return Ok(result);
        }
    }
}
