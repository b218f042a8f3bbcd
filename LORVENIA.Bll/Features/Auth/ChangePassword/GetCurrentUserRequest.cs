/*
 * MediatR request with no parameters whose handler returns a CurrentUserResponse.
 */
using MediatR;
using LORVENIA.Bll.Features.Auth.GetCurrentUser;

namespace LORVENIA.Bll.Features.Auth.ChangePassword;

public record GetCurrentUserRequest : IRequest<CurrentUserResponse>;
