/*
 * Id and text of one variant; Value defaults to empty.
 */
namespace LORVENIA.Bll.Features.Variant.GetByExpertiseId;

public class VariantDto
{
    public int Id { get; set; }
    public string Value { get; set; } = string.Empty;
}
