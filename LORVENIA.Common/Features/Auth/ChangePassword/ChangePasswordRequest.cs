/*
 * Carries the username whose password is replaced and the new plain-text password.
 */
using LORVENIA.Common.Features.Auth.Models;
using MediatR;

namespace LORVENIA.Common.Features.Auth.ChangePassword
{
    public class ChangePasswordRequest : IRequest<GenericCommandResult>
    {
        public string Username { get; set; }
        public string NewPassword { get; set; }
    }
}
