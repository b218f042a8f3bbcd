/*
 * Checks a username and password and returns a login result. The user must exist, or a not-found
 * exception is thrown. For the default username, the password service's stored hash is used when
 * it returns one; otherwise the user's own hash is used. Any mismatch throws a forbidden
 * exception, so a returned result always reports success.
 */
using LORVENIA.Common.Constants;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.ErrorHandling;
using LORVENIA.Common.ErrorHandling.StationsError;
using LORVENIA.Common.Features.Auth.Login.Models;
using LORVENIA.Common.Repositories.Interfaces;
using LORVENIA.Common.Services.Password;
using MediatR;

namespace LORVENIA.Common.Features.Auth.Login;

public class LoginRequestHandler : IRequestHandler<LoginRequest, LoginResult>
{
    private readonly IUserRepository _userRepository;
    private readonly IPasswordService _passwordService;

    public LoginRequestHandler(
        IUserRepository userRepository,
        IPasswordService passwordService)
    {
        _userRepository = userRepository;
        _passwordService = passwordService;
    }

    public async Task<LoginResult> Handle(LoginRequest request, CancellationToken cancellationToken)
    {
        // Ищем пользователя в БД
        var user = await _userRepository.GetByUsernameAsync(request.Username, cancellationToken);
        if (user == null)
        {
            throw ErrorExtensions.Throw<NotFoundException>(ErrorRegistry.Common.User.NotFound);
        }

        // The stored hash is the admin account's password (PasswordService); any other user is
        // checked against its own hash.
        var storedPasswordHash = user.Username == AuthConstants.DefaultUsername ? _passwordService.GetStoredHash() : null;

        // A null here covers both a non-default user and a default user whose stored hash comes
        // back null; either way the check falls to user.PasswordHash.
        if (storedPasswordHash != null)
        {
            // BCrypt.Verify reads the salt and cost from the stored hash itself, so no separate
            // salt is kept.
            if (!BCrypt.Net.BCrypt.Verify(request.Password, storedPasswordHash))
            {
                throw ErrorExtensions.Throw<ForbiddenException>(ErrorRegistry.Common.System.ValidationError, "Неверный текущий пароль");
            }
        }
        else
        {
            if (!BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
            {
                throw ErrorExtensions.Throw<ForbiddenException>(ErrorRegistry.Common.System.ValidationError, "Неверный текущий пароль");
            }
        }

        // Возвращаем успешный результат
        return new LoginResult(true, null, user.Username);
    }
}
