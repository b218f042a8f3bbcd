/*
 * Request with no parameters for the full list of experts as ExpertDto items.
 */
using System.Collections.Generic;
using LORVENIA.Bll.Features.Models;
using MediatR;

namespace LORVENIA.Bll.Features.Expert.GetAll;

public sealed record GetAllExpertsQuery()
    : IRequest<IReadOnlyList<ExpertDto>>;
