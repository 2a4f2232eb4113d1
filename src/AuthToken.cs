/*
 * Reads the expiry from a JWT-shaped token without checking its signature. It decodes the middle
 * base64url segment as JSON and turns its numeric exp seconds into a DateTimeOffset, returning
 * null for any missing or malformed piece.
 */
using System.Text;
using System.Text.Json;

namespace MidaVel;

public static class AuthToken
{
    public static DateTimeOffset? GetExpiry(string? token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                return null;
            }

            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores stripped base64 padding: a 22-character segment gets two '=' because (4 -
            // 22 % 4) % 4 is 2, while a 24-character one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("exp", out var exp) &&
                   exp.ValueKind == JsonValueKind.Number && exp.TryGetInt64(out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
        }
        catch
        {
            return null;
        }
    }
}
