/*
 * Keeps a bcrypt password hash in an indented JSON file under the application's "Password" folder
 * and checks candidate passwords against it. A password validates only if the default-username
 * user exists in the repository. The hash in the file then takes precedence over that user's
 * database hash, which is used only when the file is missing, unreadable or holds no hash.
 */
using LORVENIA.Common.Constants;
using LORVENIA.Common.Repositories.Interfaces;
using LORVENIA.Common.Services.Paths;
using BCrypt.Net;
using System.Text.Json;

namespace LORVENIA.Common.Services.Password;

public class PasswordService : IPasswordService
{
    private readonly IUserRepository _userRepository;
    private readonly string _filePath;
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public PasswordService(IUserRepository userRepository, IPathService pathService)
    {
        _userRepository = userRepository;
        _filePath = Path.Combine(pathService.GetApplicationFolder("Password"), "password-hash.json");
        _jsonSerializerOptions = new JsonSerializerOptions { WriteIndented = true };
    }

    /// <summary>
    /// True when the given hash is the default password's, or when there is none (a corrupt or
    /// missing file), as the seeded admin account then still has the default password.
    /// </summary>
    public bool IsDefaultPassword(string currentHash)
    {
        return currentHash == null || BCrypt.Net.BCrypt.Verify(AuthConstants.DefaultPassword, currentHash);
    }

    public string? GetStoredHash()
    {
        if (!File.Exists(_filePath)) return null;

        try
        {
            var json = File.ReadAllText(_filePath);
            // No options are passed here, so property names match case-sensitively; this works
            // because SavePasswordHash writes the property as "Hash" with no naming policy.
            var dto = JsonSerializer.Deserialize<PasswordFile>(json);
            return dto?.Hash;
        }
        catch
        {
            // A read or parse failure counts as no stored hash, so ValidatePassword falls back to
            // the user's database hash instead of throwing.
            return null;
        }
    }

    public void SavePasswordHash(string hash)
    {
        var dto = new PasswordFile { Hash = hash };
        // The folder is created again on each save, so a folder deleted after construction does
        // not make the write fail.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(dto, _jsonSerializerOptions));
    }

    public async Task<bool> ValidatePassword(string password, CancellationToken cancellationToken)
    {
            var user = await _userRepository.GetByUsernameAsync(AuthConstants.DefaultUsername, cancellationToken);
            // Without the seeded user, every password is rejected, even when the file holds a
            // hash.
            if (user is null) return false;

            var storedHash = GetStoredHash();
            // Once a hash file exists, the database hash is no longer consulted.
            if (storedHash is not null)
            {
                if (!BCrypt.Net.BCrypt.Verify(password, storedHash)) return false;
            }
            else
            {
                if (!BCrypt.Net.BCrypt.Verify(password, user.PasswordHash)) return false;
            }
        return true;
    }

    private class PasswordFile
    {
        public string Hash { get; set; } = string.Empty;
    }
}
