/*
 * Declares reading and saving the stored password hash, a default-password test, and async
 * password validation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LORVENIA.Common.Services.Password;

public interface IPasswordService
{
    string GetStoredHash();
    bool IsDefaultPassword(string currentHash);
    void SavePasswordHash(string hash);

    Task<bool> ValidatePassword(string password, CancellationToken cancellationToken);
}
