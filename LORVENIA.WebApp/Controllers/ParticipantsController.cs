/*
 * Serves HTTP endpoints for exam participants. Five actions forward a query or command to MediatR
 * and return its result as 200 OK. The two audio actions skip MediatR and stream an .ogg file from
 * disk instead. Each file path is built from a folder that the path service picks by exam id, plus
 * the participant's global id as the file name. The batch audio-info and patch actions check for
 * empty input before sending anything.
 */
using LORVENIA.Bll.Features.Models;
using LORVENIA.Bll.Features.Participants.GetMarks;
using LORVENIA.Bll.Features.Participants.GetParticipantsAudioInfo;
using LORVENIA.Bll.Features.Participants.GetParticipantsByExamId;
using LORVENIA.Bll.Features.Participants.ReassignAudio;
using LORVENIA.Bll.Features.Participants.Update;
using LORVENIA.Common.Services.Paths;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System.IO;

namespace LORVENIA.WebApp.Controllers;

[ApiController]
[Route("api/participants")]
public class ParticipantsController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly IPathService _pathService;

    public ParticipantsController(IMediator mediator, IPathService pathService)
    {
        _mediator = mediator;
        _pathService = pathService;
    }

    [HttpGet("{id}/participants")]
    public async Task<IActionResult> GetParticipants(Guid id)
    {
        var result = await _mediator.Send(new GetParticipantsByExamIdQuery(id));
        return Ok(result);
    }

    [HttpGet("{participantId:guid}/marks")]
    public async Task<ActionResult<GetParticipantMarksResult>> GetMarks(Guid participantId, CancellationToken ct)
    {
        var result = await _mediator.Send(new GetParticipantMarksQuery(participantId), ct);
        return Ok(result);
    }

    
    [HttpGet("{examId:guid}/participant/{participantGlobalId:guid}/audio")]
    public IActionResult GetParticipantAudio(Guid examId, Guid participantGlobalId)
    {
        var folder = _pathService.GetExamAudioFolder(examId);
        // The Guid is formatted with hyphens, so participant 1b4e28ba-2fa1-11d2-883f-0016d3cca427
        // maps to "<folder>/1b4e28ba-2fa1-11d2-883f-0016d3cca427.ogg".
        var audioPath = Path.Combine(folder, $"{participantGlobalId}.ogg");

        // A missing file returns 404 here instead of letting the FileStream constructor throw.
        if (!System.IO.File.Exists(audioPath))
        {
            return NotFound();
        }

        // The stream is not disposed here because the returned file result takes ownership and
        // disposes it after the response is written.
        var stream = new FileStream(audioPath, FileMode.Open, FileAccess.Read);
        // Range processing answers Range requests with partial content, so players can seek
        // without downloading the whole file.
        return File(stream, "audio/ogg", enableRangeProcessing: true);
    }

    [HttpGet("{examId:guid}/participant/{participantGlobalId:guid}/audio-temp")]
    public IActionResult GetParticipantTempAudio(Guid examId, Guid participantGlobalId)
    {
        // This is the same lookup as the audio action, but it reads from the exam's temporary
        // import folder.
        var folder = _pathService.GetTempExamImportFolder(examId);
        var audioPath = Path.Combine(folder, $"{participantGlobalId}.ogg");

        if (!System.IO.File.Exists(audioPath))
        {
            return NotFound();
        }

        var stream = new FileStream(audioPath, FileMode.Open, FileAccess.Read);
        return File(stream, "audio/ogg", enableRangeProcessing: true);
    }

    [HttpPost("audio-info")]
    public async Task<ActionResult<IReadOnlyList<ParticipantAudioInfoDto>>> GetAudioInfoBatch(
        [FromBody] GetParticipantsAudioInfoQuery query,
        CancellationToken ct)
    {
        // A null body or an empty id list short-circuits to an empty array with 200, so the
        // mediator is never called for an empty batch.
        if (query?.ParticipantIds == null || query.ParticipantIds.Count == 0)
        {
            return Ok(Array.Empty<ParticipantAudioInfoDto>());
        }

        var result = await _mediator.Send(query, ct);
        return Ok(result);
    }

    [HttpPatch]
    public async Task<ActionResult<UpdateParticipantsPatchResult>> Patch(
    [FromBody] UpdateParticipantsPatchCommand command,
    CancellationToken ct)
    {
        // Unlike audio-info, an empty patch is treated as an error and gets a 400 saying the
        // change list is empty.
        if (command is null || command.Items is null || command.Items.Count == 0)
        {
            return BadRequest("Список изменений пуст.");
        }

        var result = await _mediator.Send(command, ct);
        return Ok(result);
    }

    [HttpPost("reassign-audio")]
    public async Task<ActionResult<ReassignTwoParticipantsAudioResult>> ReassignTwoSimple(
    [FromBody] ReassignTwoParticipantsAudioCommand command,
    CancellationToken ct)
    {
        // No empty check is done here, and the command is sent to the mediator as received.
        var result = await _mediator.Send(command, ct);
        return Ok(result);
    }

    public sealed record GetAudioInfoBatchRequest(IReadOnlyList<Guid> ParticipantIds);
}
