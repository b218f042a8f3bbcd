/*
 * Creates one expert from a name and optional middle name and label, and returns it as an
 * ExpertDto. Handle first calls Validate, so bad input throws before anything reaches the
 * database. It then stores the trimmed values, with Label written to the Position column, and
 * derives NormalizedName from them. Finally it saves, logs and builds the DTO from the saved
 * entity. Validate uses the same rules and messages as the update handler, so a name accepted here
 * is also accepted on update.
 */
using System;
using System.Threading.Tasks;
using LORVENIA.Bll.Extensions;
using LORVENIA.Bll.Features.Models;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.Exceptions;
using LORVENIA.Dal;
using LORVENIA.Dal.Models;
using MediatR;
using Microsoft.Extensions.Logging;
using ErrorRegistry = LORVENIA.Common.ErrorHandling.StationsError.ErrorRegistry;

namespace LORVENIA.Bll.Features.Expert.Create
{
    public sealed record CreateExpertCommand(string FirstName, string LastName, string? MiddleName, string? Label) : IRequest<ExpertDto>;

    public sealed class CreateExpertHandler(Is9DbContext db, ILogger<CreateExpertHandler> logger) : IRequestHandler<CreateExpertCommand, ExpertDto>
    {
        public async Task<ExpertDto> Handle(CreateExpertCommand request, System.Threading.CancellationToken ct)
        {
            Validate(request);

            var expert = new Dal.Models.Expert
            {
                FirstName = request.FirstName.Trim(),
                LastName = request.LastName.Trim(),
                MiddleName = request.MiddleName?.Trim(),
                Position = request.Label?.Trim()
            };
            // NormalizedName is computed only after the trimmed fields are assigned, so
            // surrounding spaces in the request never affect it.
            expert.NormalizedName = ExpertNameExtensions.NormalizedName(expert);

            await db.Experts.AddAsync(expert, ct);
            // The Id used in the log and in the returned DTO is read after this save, once the new
            // row has been written.
            await db.SaveChangesAsync(ct);

            logger.LogInformation("Создан эксперт {ExpertId} для даты ИС-9 {ExamId}", expert.Id, request);

            // The last argument is false because a newly created expert has no packages yet; the
            // list and update handlers fill this slot from Packages.Any().
            return new ExpertDto(expert.Id, expert.FirstName, expert.LastName, expert.MiddleName, expert.Position, false);
        }
        
        private static void Validate(CreateExpertCommand dto)
        {
            // The whitespace checks come before the Length checks, so a null name throws a
            // validation error here instead of failing later on Length or Trim.
            if (string.IsNullOrWhiteSpace(dto.FirstName))
                throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Имя обязательно.");
            if (string.IsNullOrWhiteSpace(dto.LastName))
                throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Фамилия обязательна.");
            // Length is measured before trimming, so a 125-character name with 5 surrounding
            // spaces (130) is rejected even though it would fit once trimmed.
            if (dto.FirstName.Length > 128)
                throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Имя слишком длинное (макс 128).");
            if (dto.LastName.Length > 128)
                throw ErrorExtensions.Throw<ValidationException>(ErrorRegistry.Common.System.ValidationError, "Фамилия слишком длинная (макс 128).");
        }
    }
}
