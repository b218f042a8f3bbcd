/*
 * Username and plain-text password submitted for a login check.
 */
using MediatR;

namespace LORVENIA.Common.Features.Auth.Login.Models
{
    public record LoginRequest(string Username, string Password) : IRequest<LoginResult>;
}
