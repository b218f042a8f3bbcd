/*
 * Login outcome: success flag, optional error message and username.
 */
namespace LORVENIA.Common.Features.Auth.Login.Models
{
    public record LoginResult(bool Success, string? ErrorMessage, string? Username);
}
