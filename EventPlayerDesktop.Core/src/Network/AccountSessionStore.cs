// Persists the logged-in account's auth token + profile so the app still knows who's logged in
// after a restart. A missing or corrupt file loads as null instead of crashing.

using System.Text.Json;

namespace EventPlayerDesktop.Core.Network;

/// <summary>
/// The token is written as plain indented JSON, so whoever can read the file can read it.
/// </summary>
public sealed record AccountSession(
    string Token,
    long UserId,
    string Username,
    string Nickname,
    string Phone,
    string Email,
    bool IsPaid,
    string ExpireDate,
    long UserCode = 0,
    string? PaymentType = null,
    string? PaidAt = null,
    string? AvatarUrl = null);

public static class AccountSessionStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static AccountSession? Load(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Any exception, including an access error, becomes null, so the user simply appears
            // signed out.
            return JsonSerializer.Deserialize<AccountSession>(File.ReadAllText(path), Options);
        }
        catch
        {
            return null;
        }
    }

    public static void Save(string path, AccountSession session)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, JsonSerializer.Serialize(session, Options));
    }

    /// <summary>
    /// A delete failure is swallowed, so the file may remain and load again next launch.
    /// </summary>
    public static void Clear(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort cleanup
        }
    }
}
