/*
 * Answers a parameterless MediatR query by loading every criterion from the injected repository
 * and mapping each one to a CriteriaDto that carries its id, name and min/max values.
 */
using MediatR;
using LORVENIA.Dal.Repositories.Interfaces;

namespace LORVENIA.Bll.Features.Criteria.GetAll
{
    public class CriteriaDto
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
    }
    /// <summary>
    /// Carries no filters, so the handler returns the full set of criteria each time.
    /// </summary>
    public record GetAllCriteriaQuery : IRequest<List<CriteriaDto>>;
    

    public class GetAllCriteriaQueryHandler : IRequestHandler<GetAllCriteriaQuery, List<CriteriaDto>>
    {
        private readonly ICriteriaRepository _repository;

        public GetAllCriteriaQueryHandler(ICriteriaRepository repository)
        {
            _repository = repository;
        }

        public async Task<List<CriteriaDto>> Handle(GetAllCriteriaQuery request, CancellationToken cancellationToken)
        {
            var criterias = await _repository.GetAllAsync();

            // The values are copied field by field without checks; the query is projected into a
            // List to match the declared response type, and no rows give an empty list.
            return criterias
                .Select(x => new CriteriaDto
                {
                    Id = x.Id,
                    Name = x.Name,
                    MinValue = x.MinValue,
                    MaxValue = x.MaxValue
                })
                .ToList();
        }
    }
}
