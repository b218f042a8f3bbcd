using System.Threading;
using System.Threading.Tasks;
using LORVENIA.Common.Services.Password;
using MediatR;

namespace LORVENIA.Bll.Features.Auth.GetCurrentUser;

public record GetCurrentUserRequest : IRequest<CurrentUserResponse>;

public class CurrentUserResponse
{
    public string UserId { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public bool IsDefaultPassword { get; set; }
}

/// <summary>
/// Обработчик запроса информации о текущем пользователе через MediatR
/// </summary>
public class CurrentUserHandler(IPasswordService passwordService)
    : IRequestHandler<GetCurrentUserRequest, CurrentUserResponse>
{
    /// <summary>
    /// Only IsDefaultPassword is set here. UserId and UserName keep their empty defaults.
    /// </summary>
    public Task<CurrentUserResponse> Handle(GetCurrentUserRequest request,
        CancellationToken cancellationToken)
    {
        // The admin's stored hash is the one compared with the default password.
        var response = new CurrentUserResponse
        {
            IsDefaultPassword = passwordService.IsDefaultPassword(
                passwordService.GetStoredHash())
        };
        return Task.FromResult(response);
    }
}
