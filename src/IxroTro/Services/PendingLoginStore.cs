/*
 * Keeps in-memory single-use login tokens, each tied to an email for two minutes.
 */
using System.Collections.Concurrent;

namespace IxroTro.Services;

public sealed class PendingLoginStore
{
    private readonly ConcurrentDictionary<string, (string Email, DateTime ExpiresUtc)> _tokens = new();

    public string CreateToken(string email)
    {
        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = (email, DateTime.UtcNow.AddMinutes(2));
        return token;
    }

    public string? ConsumeToken(string token)
    {
        // Removal happens before the expiry check, so an expired token is also discarded and
        // yields null.
        if (_tokens.TryRemove(token, out var entry) && entry.ExpiresUtc > DateTime.UtcNow)
        {
            return entry.Email;
        }

        return null;
    }
}
