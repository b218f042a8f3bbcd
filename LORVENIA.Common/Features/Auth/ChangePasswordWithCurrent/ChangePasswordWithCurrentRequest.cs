/*
 * Carries the username, the current password to verify and the replacement password, all as plain
 * text.
 */
using MediatR;
using LORVENIA.Common.Features.Auth.Models;

namespace LORVENIA.Common.Features.Auth.ChangePasswordWithCurrent
{
    public class ChangePasswordWithCurrentRequest : IRequest<GenericCommandResult>
    {
        public string Username { get; set; }
        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
