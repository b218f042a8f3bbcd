/*
 * Drives an exam's tech-preparation step over HTTP, saving submitted data through MediatR and
 * starting or stopping recording directly on the injected recording service. Start and stop both
 * derive the working folder from the exam id through the path service rather than taking it from
 * the client. Exceptions from those two calls are caught and returned as a JSON 500.
 */
using LORVENIA.Bll.Features.TechPreparation;
using LORVENIA.Bll.Services.RecordingStream;
using LORVENIA.Common.Services.Paths;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace LORVENIA.WebApp.Controllers;

[ApiController]
[Route("api/tech-preparation")]
public class TechPreparationController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly IPathService _pathService;
    private readonly StreamRecordingService _recordingService;

    public TechPreparationController(IMediator mediator, IPathService pathService, StreamRecordingService recordingService)
    {
        this._mediator = mediator;
        this._pathService = pathService;
        this._recordingService = recordingService;
    }

    /// <summary>
    /// Binds from form fields, so the request must be form-encoded or multipart rather than JSON;
    /// an empty 200 follows once the handler completes.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromForm] SaveTechPreparationCommand command)
    {
        await _mediator.Send(command);
        return Ok();
    }


    /// <summary>
    /// Carries only the exam id; the stop endpoint reuses this same shape.
    /// </summary>
    public sealed record StartTechPrepRequest(Guid ExamId);

    [HttpPost("start")]
    public IActionResult Start([FromBody] StartTechPrepRequest req)
    {
        try
        {
            var techPrepFolder = _pathService.GetTechPreparationFolder(req.ExamId);
            _recordingService.StartTechPrep(req.ExamId, techPrepFolder, null);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 carrying its message and success false, so clients can
            // check one flag for both outcomes.
            return StatusCode(StatusCodes.Status500InternalServerError, new { success = false, message = ex.Message });
        }
    }

    [HttpPost("stop")]
    public async Task<IActionResult> Stop([FromBody] StartTechPrepRequest req)
    {
        try
        {
            var techPrepFolder = _pathService.GetTechPreparationFolder(req.ExamId);
            // Awaited, so the 200 is sent only after stopping and purging finish; a failure in
            // either reaches the catch below.
            await _recordingService.StopTechPrepAndPurgeAsync(req.ExamId, techPrepFolder);
            return Ok(new { success = true });
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new { success = false, message = ex.Message });
        }
    }
}
