/*
 * Returns the variants for an expertise package by sending a query to MediatR and passing its list
 * straight back as the response body.
 */
using LORVENIA.Bll.Features.Variant.GetByExpertiseId;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LORVENIA.WebApp.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class VariantController : ControllerBase
    {
        private readonly IMediator _mediator;

        public VariantController(IMediator mediator)
        {
            _mediator = mediator;
        }

        /// <summary>
        /// expertisePackageId has no source attribute, so under ApiController this simple type
        /// binds from the query string.
        /// </summary>
        [HttpGet]
        public async Task<List<VariantDto>> GetAll(Guid expertisePackageId)
        {
            List<VariantDto> result = await _mediator.Send(new GetByExpertiseIdQuery(expertisePackageId));
            return result;
        }
    }
}
