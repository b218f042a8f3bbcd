/*
 * Returns the variants of one expertise as Id and Value pairs. It maps the repository's entities
 * to VariantDto in the order the repository returns them.
 */
using LORVENIA.Dal.Repositories.Interfaces;
using MediatR;

namespace LORVENIA.Bll.Features.Variant.GetByExpertiseId;

/// <summary>
/// Id is the expertise GUID passed to the repository.
/// </summary>
public record GetByExpertiseIdQuery(Guid Id) : IRequest<List<VariantDto>>;

public class GetByExpertiseIdQueryHandler(IVariantRepository repository): IRequestHandler<GetByExpertiseIdQuery, List<VariantDto>>
{
    public async Task<List<VariantDto>> Handle(GetByExpertiseIdQuery request, CancellationToken cancellationToken)
    {
        var variants = await repository.GetByExpertiseId(request.Id, cancellationToken);

        return variants.Select(x => new VariantDto()
        {
            Id = x.Id,
            Value = x.Value
        }).ToList();
    }
    
}
