/*
 * Forwards participant-mark saves to MediatR handlers and answers with an empty 200 once each
 * handler finishes; Save takes its command from the JSON body, while SaveOnExit builds one from a
 * numeric route value.
 */
using LORVENIA.Bll.Features.ParticipantMark.Save;
using LORVENIA.Bll.Features.ParticipantMark.SaveOnExit;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace LORVENIA.WebApp.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class ParticipantMarksController : ControllerBase
    {
        private readonly IMediator _mediator;

        public ParticipantMarksController(IMediator mediator)
        {
            _mediator = mediator;
        }

        [HttpPost("save")]
        public async Task<IActionResult> Save([FromBody] SaveParticipantMarksCommand command)
        {
            await _mediator.Send(command);
            return Ok();
        }

        /// <summary>
        /// A segment that is not a long fails the route constraint, so no action matches and this
        /// method is not called.
        /// </summary>
        [HttpGet("saveOnExit/{closingTime:long}")]
        public async Task<IActionResult> SaveOnExit([FromRoute] long closingTime)
        {
            var command = new SaveOnExitParticipantMarksCommand(closingTime);
            await _mediator.Send(command);
            return Ok();
        }
    }
}
