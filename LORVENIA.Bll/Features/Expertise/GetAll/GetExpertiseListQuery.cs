/*
 * Parameterless MediatR request answered by GetExpertiseListHandler with a list of package
 * summaries.
 */
using LORVENIA.Bll.Features.Expertise.GetAll.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Expertise.GetAll;

public record GetExpertiseListQuery : IRequest<List<ExpertiseListItemDto>>;
