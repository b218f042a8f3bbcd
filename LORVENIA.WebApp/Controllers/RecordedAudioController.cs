/*
 * Exposes recorded-audio HTTP endpoints, each turning route and body values into a MediatR request
 * and shaping the handler's reply as an HTTP response. Routes that begin with a slash ignore the
 * controller's api/stream-recording prefix in ASP.NET Core. Only the PCM-to-OGG action has a
 * relative route, so only it sits under that prefix. The controller keeps no state beyond the
 * injected mediator.
 */
using System.Collections.Generic;
using LORVENIA.Bll.Features.RecordedAudio;
using LORVENIA.Bll.Features.RecordedAudio.ConvertStreamPcmToOgg;
using LORVENIA.Bll.Features.RecordedAudio.ExportStreamingSlices;
using LORVENIA.Bll.Features.RecordedAudio.ExportStreamingSlices.Models;
using LORVENIA.Bll.Features.RecordedAudio.GetDeviceAudioRange;
using LORVENIA.Bll.Features.RecordedAudio.GetParticipantListRecordings;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace LORVENIA.WebApp.Controllers;

[ApiController]
[Route("api/stream-recording")]
public class RecordedAudioController : ControllerBase
{
    private readonly IMediator _mediator;
    public RecordedAudioController(IMediator mediator) => _mediator = mediator;

    [HttpPost("/api/recorded-audio/exams/{examId:guid}/participant-list-recordings")]
    public async Task<ActionResult<ParticipantListRecordingsResult>> GetParticipantListRecordings(
        [FromRoute] Guid examId,
        [FromBody] IReadOnlyList<Guid> participantIds,
        CancellationToken ct)
    {
        var result = await _mediator.Send(new GetParticipantListRecordingsQuery(examId, participantIds), ct);
        return Ok(result);
    }


    /// <summary>
    /// Body for the audio-range request; both millisecond offsets are copied unchanged into the
    /// query, with no range check at this layer.
    /// </summary>
    public sealed class GetDeviceAudioRangeBody
    {
        public long StartOffsetMs { get; init; }
        public long EndOffsetMs { get; init; }
    }

    [HttpPost("/api/recorded-audio/exams/{examId:guid}/devices/{deviceInfoId:guid}/audio-range")]
    public async Task<IActionResult> GetDeviceAudioRange(
        [FromRoute] Guid examId,
        [FromRoute] Guid deviceInfoId,
        [FromBody] GetDeviceAudioRangeBody body,
        CancellationToken ct)
    {
        var file = await _mediator.Send(
            new GetDeviceAudioRangeQuery
            {
                ExamId = examId,
                DeviceInfoId = deviceInfoId,
                StartOffsetMs = body.StartOffsetMs,
                EndOffsetMs = body.EndOffsetMs
            }, ct);

        // File takes the handler's content, media type and download name; supplying a name makes
        // the response an attachment download.
        return File(file.Content, file.ContentType, file.FileName);
    }

    [HttpPost("/api/recorded-audio/exams/{examId:guid}/export-streaming-slices")]
    public async Task<ActionResult<ExportStreamingSlicesResult>> ExportStreamingSlices(
        [FromRoute] Guid examId,
        [FromBody] ExportStreamingSlicesRequest body,
        CancellationToken ct)
    {
        var result = await _mediator.Send(
            new ExportStreamingSlicesCommand(examId, body.BasePath, body.Items), ct);

        // Any reported error turns the response into a 400, but the body is still the full result
        // object, so clients receive the same data either way.
        if (result.Errors.Count > 0)
            return BadRequest(result);
        return Ok(result);
    }

    /// <summary>
    /// Relative route, so the full path is
    /// api/stream-recording/stream-recordings/convert-pcm-to-ogg; the command is bound from the
    /// body and forwarded unchanged.
    /// </summary>
    [HttpPost("stream-recordings/convert-pcm-to-ogg")]
    public async Task<ActionResult<ConvertStreamPcmToOggResult>> ConvertPcmToOgg(
        [FromBody] ConvertStreamPcmToOggCommand cmd, CancellationToken ct)
    {
        var result = await _mediator.Send(cmd, ct);
        return Ok(result);
    }
}
