/*
 * Changes a user's password only after the current one is verified. The user is loaded by
 * username. For the default username the current password is checked through the password service;
 * for any other user it is checked against the user's BCrypt hash. A mismatch throws a forbidden
 * exception before anything changes. On success the new password is hashed and persisted by the
 * same split as the plain change: the password service for the default username, a repository save
 * for the rest.
 */
using LORVENIA.Common.Constants;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Features.Auth.Models;
using LORVENIA.Common.Repositories.Interfaces;
using LORVENIA.Common.Services.Password;
using MediatR;

namespace LORVENIA.Common.Features.Auth.ChangePasswordWithCurrent
{
    public class ChangePasswordWithCurrentHandler : IRequestHandler<ChangePasswordWithCurrentRequest, GenericCommandResult>
    {
        private readonly IPasswordService _passwordService;
        private readonly IUserRepository _userRepository;

        public ChangePasswordWithCurrentHandler(IPasswordService passwordService, IUserRepository userRepository)
        {
            _passwordService = passwordService;
            _userRepository = userRepository;
        }

        public async Task<GenericCommandResult> Handle(ChangePasswordWithCurrentRequest request, CancellationToken cancellationToken)
        {
            var user = await _userRepository.GetByUsernameAsync(request.Username, cancellationToken);
            if (user == null)
            {
                throw ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Common.User.NotFound);
            }

            // The current password is checked against this user's own hash; the admin account's is
            // the one that ValidatePassword checks.
            var currentPasswordValid = user.Username == AuthConstants.DefaultUsername
                ? await _passwordService.ValidatePassword(request.CurrentPassword, cancellationToken)
                : BCrypt.Net.BCrypt.Verify(request.CurrentPassword, user.PasswordHash);
            if (!currentPasswordValid)
            {
                // Thrown before the hash is replaced, so a wrong current password leaves the
                // stored password untouched.
                throw ErrorExtensions.Throw<ForbiddenException>(ErrorRegistry.Common.System.ValidationError, "Неверный текущий пароль");
            }

            // HashPassword generates a fresh salt, so the same new password gives a different hash
            // each time.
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
