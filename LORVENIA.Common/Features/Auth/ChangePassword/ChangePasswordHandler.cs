/*
 * Sets a new password for a named user without asking for the old one. The user is loaded by
 * username and the new password is hashed with BCrypt onto the loaded user. The hash is then
 * persisted by one of two paths: for the default username it goes to the password service, and for
 * any other user the repository's pending changes are saved.
 */
using LORVENIA.Common.Constants;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Features.Auth.Models;
using LORVENIA.Common.Repositories.Interfaces;
using LORVENIA.Common.Services.Password;
using MediatR;

namespace LORVENIA.Common.Features.Auth.ChangePassword
{
    public class ChangePasswordHandler : IRequestHandler<ChangePasswordRequest, GenericCommandResult>
    {
        private readonly IUserRepository _userRepository;
        private readonly IPasswordService _passwordService;

        public ChangePasswordHandler(IUserRepository userRepository, IPasswordService passwordService)
        {
            _userRepository = userRepository;
            _passwordService = passwordService;
        }

        public async Task<GenericCommandResult> Handle(ChangePasswordRequest request, CancellationToken cancellationToken)
        {
            var user = await _userRepository.GetByUsernameAsync(request.Username, cancellationToken);
            if (user == null)
            {
                // An unknown username ends the request with a not-found exception before any hash
                // is computed.
                throw ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Common.User.NotFound);
            }

            // Сразу применяем новый хеш пароля к модели пользователя
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.NewPassword);

            // Only the admin account's password is kept in the stored hash; another user's is saved
            // with the user.
            if (user.Username == AuthConstants.DefaultUsername)
                _passwordService.SavePasswordHash(user.PasswordHash);
            else
                await _userRepository.SaveChangesAsync(cancellationToken);

            return GenericCommandResult.Ok();
        }
    }
}
