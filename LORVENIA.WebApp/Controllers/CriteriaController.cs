/*
 * Routes api/Criteria requests to MediatR: GET returns the criteria list, and POST export/pdf
 * sends a file query whose IsSuccess flag picks 200 or 400.
 */
using LORVENIA.Bll.Features.Criterias.GetAll;
using LORVENIA.Bll.Features.Criterias.GetCriteriaFile;
using LORVENIA.Bll.Features.Criterias.GetCriteriaFile.Models;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.WebApp.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class CriteriaController(IMediator mediator) : ControllerBase
    {
        private readonly IMediator _mediator = mediator;

        [HttpGet]
        public async Task<ActionResult<List<CriteriaDto>>> GetAll()
        {
            var res = await _mediator.Send(new GetAllCriteriaQuery());
            return Ok(res);
        } 

        [HttpPost("export/pdf")]
        public async Task<ActionResult<FileExportResult>> GetCriteriaFile([FromBody] CriteriaFileRequest? body, CancellationToken ct)
        {
            // A missing or null body is accepted, and BasePath then reaches the query as null.
            var res = await _mediator.Send(new GetCriteriaFileQuery(body?.BasePath), ct);

            if (!res.IsSuccess)
            {
                // The failed result itself becomes the 400 body, so both outcomes share one shape.
                return BadRequest(res);
            }

            return Ok(res);
        }
    }
}
