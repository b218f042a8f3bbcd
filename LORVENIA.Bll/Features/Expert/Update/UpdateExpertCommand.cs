/*
 * Request carrying an expert's id and new name and position values, answered with the updated
 * ExpertDto.
 */
using MediatR;

namespace LORVENIA.Bll.Features.Expert.Update;

using global::LORVENIA.Bll.Features.Models;

public sealed record UpdateExpertCommand(
    int Id,
    string FirstName,
    string LastName,
    string? MiddleName,
    string? Position)
    : IRequest<ExpertDto>;
