/*
 * Checks login, password change and the current user's default-password flag by sending requests
 * through the application's mediator, never over HTTP. Each test first sets the admin back to the
 * default password, so the admin assertions hold whatever order the tests in the shared "app"
 * collection run in. Extra users get GUID-based names, so they never clash with each other or with
 * the seeded admin.
 */
using LORVENIA.Bll.Features.Auth.GetCurrentUser;
using LORVENIA.Common.Dal.Entities;
using LORVENIA.Common.Exceptions;
using LORVENIA.Common.Features.Auth.ChangePassword;
using LORVENIA.Common.Features.Auth.ChangePasswordWithCurrent;
using LORVENIA.Common.Features.Auth.Login.Models;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace LORVENIA.Tests;

/// <summary>
/// Passwords, through the program's own mediator. The admin's stored hash is set to the default
/// password, so the other tests still see the admin account as it was seeded.
/// </summary>
[Collection("app")]
public class AuthTests(AppFixture app)
{
    /// <summary>
    /// Each send runs in its own DI scope, so scoped services such as the database context are not
    /// shared between requests. The scope is disposed only after the awaited Send completes.
    /// </summary>
    private async Task<T> SendAsync<T>(IRequest<T> request)
    {
        using var scope = app.Factory.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    private async Task<string> AddUserAsync(string password)
    {
        // The "N" format gives 32 hex digits with no hyphens. The hash is made with BCrypt so the
        // login handler verifies it exactly as it would for any stored user.
        var user = new User { Username = "expert-" + Guid.NewGuid().ToString("N"), PasswordHash = BCrypt.Net.BCrypt.HashPassword(password) };
        await app.DbAsync(db => { db.Users.Add(user); return db.SaveChangesAsync(); });
        return user.Username;
    }

    [Fact]
    public async Task Login_ChecksEachUserAgainstItsOwnPassword()
    {
        await SendAsync(new ChangePasswordRequest { Username = "admin", NewPassword = "123456" });
        var username = await AddUserAsync("own-secret");

        // The admin's default password must not open a different account; the handler answers with
        // ForbiddenException rather than a failed result.
        await Assert.ThrowsAsync<ForbiddenException>(() => SendAsync(new LoginRequest(username, "123456")));
        Assert.True((await SendAsync(new LoginRequest(username, "own-secret"))).Success);
        Assert.True((await SendAsync(new LoginRequest("admin", "123456"))).Success);
    }

    [Fact]
    public async Task ChangePasswordWithCurrent_ChecksAndChangesOnlyThatUsersPassword()
    {
        await SendAsync(new ChangePasswordRequest { Username = "admin", NewPassword = "123456" });
        var username = await AddUserAsync("own-secret");

        // A wrong current password is refused with ForbiddenException. The next call proves
        // nothing was changed, because the old password still works.
        await Assert.ThrowsAsync<ForbiddenException>(() => SendAsync(new ChangePasswordWithCurrentRequest { Username = username, CurrentPassword = "123456", NewPassword = "next" }));
        await SendAsync(new ChangePasswordWithCurrentRequest { Username = username, CurrentPassword = "own-secret", NewPassword = "next" });

        Assert.True((await SendAsync(new LoginRequest(username, "next"))).Success);
        // The admin can still log in with the default password, so the change touched only the one
        // user's hash.
        Assert.True((await SendAsync(new LoginRequest("admin", "123456"))).Success);
    }

    [Fact]
    public async Task CurrentUser_TellsWhetherTheAdminStillHasTheDefaultPassword()
    {
        await SendAsync(new ChangePasswordRequest { Username = "admin", NewPassword = "123456" });
        Assert.True((await SendAsync(new GetCurrentUserRequest())).IsDefaultPassword);
        // The finally block puts the default password back even if an assertion fails, so other
        // tests still see the admin as seeded.
        try
        {
            await SendAsync(new ChangePasswordRequest { Username = "admin", NewPassword = "changed" });
            Assert.False((await SendAsync(new GetCurrentUserRequest())).IsDefaultPassword);
        }
        finally
        {
            await SendAsync(new ChangePasswordRequest { Username = "admin", NewPassword = "123456" });
        }
    }
}
