/*
 * MediatR request for one expertise package's details by id; null means none.
 */
using LORVENIA.Bll.Features.Expertise.GetById.Models;
using MediatR;
namespace LORVENIA.Bll.Features.Expertise.GetById;

public record GetExpertiseDetailsQuery(Guid Id) : IRequest<ExpertiseDetailsDto?>;
