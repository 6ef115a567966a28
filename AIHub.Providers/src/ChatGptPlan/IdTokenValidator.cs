/*
 * Checks an RS256-signed identity token against a JSON Web Key Set and returns its sub claim. The
 * key set comes from the injected delegate. ForProduction builds a delegate that reads jwks_uri
 * from the OpenID discovery document under the auth base and fetches that set each time it is
 * invoked. ValidateAsync verifies the signature first, then the audience, issuer, nonce and expiry
 * claims. Any failed check throws the definitive exception built by Invalid.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AIHub.Providers.ChatGptPlan;

public sealed class IdTokenValidator(Func<CancellationToken, Task<string>> jwks)
{
    public const string Issuer = "https://auth.openai.com";

    public static IdTokenValidator ForProduction(HttpClient http, PlanEndpoints endpoints)
        => new(async ct =>
        {
            var config = await http.GetStringAsync(endpoints.AuthBase + "/.well-known/openid-configuration", ct);
            using var configDoc = JsonDocument.Parse(config);
            return await http.GetStringAsync(configDoc.RootElement.GetProperty("jwks_uri").GetString()!, ct);
        });

    public async Task<string> ValidateAsync(string idToken, string clientId, string nonce,
        DateTimeOffset now, CancellationToken ct)
    {
        var parts = idToken.Split('.');
        if (parts.Length != 3) throw Invalid();
        using var header = JsonDocument.Parse(Pkce.FromBase64Url(parts[0]));
        // A header naming any algorithm other than RS256 is rejected before the key set is
        // fetched.
        if (header.RootElement.GetProperty("alg").GetString() != "RS256") throw Invalid();
        var kid = header.RootElement.TryGetProperty("kid", out var kidEl) ? kidEl.GetString() : null;

        using var keysDoc = JsonDocument.Parse(await jwks(ct));
        var verified = false;
        foreach (var key in keysDoc.RootElement.GetProperty("keys").EnumerateArray())
        {
            if (key.GetProperty("kty").GetString() != "RSA") continue;
            // When the token names a kid, keys with a different kid are skipped, but keys that
            // carry no kid are still tried. When the token has no kid, each RSA key is tried until
            // one verifies.
            if (kid is not null && key.TryGetProperty("kid", out var keyId) && keyId.GetString() != kid) continue;
            using var rsa = RSA.Create(new RSAParameters
            {
                Modulus = Pkce.FromBase64Url(key.GetProperty("n").GetString()!),
                Exponent = Pkce.FromBase64Url(key.GetProperty("e").GetString()!)
            });
            // The signed data is the still-encoded header and payload joined by a dot. It is
            // checked with SHA-256 and PKCS#1 v1.5 padding.
            if (rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                Pkce.FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            { verified = true; break; }
        }
        if (!verified) throw Invalid();

        using var payload = JsonDocument.Parse(Pkce.FromBase64Url(parts[1]));
        var claims = payload.RootElement;
        // aud may be a single string or an array, and the client id must equal that string or one
        // of the array's entries.
        var audOk = claims.TryGetProperty("aud", out var aud)
                    && (aud.ValueKind == JsonValueKind.Array
                        ? aud.EnumerateArray().Any(a => a.GetString() == clientId)
                        : aud.GetString() == clientId);
        if (!audOk || Str(claims, "iss") != Issuer || Str(claims, "nonce") != nonce
            || !claims.TryGetProperty("exp", out var exp)
            || DateTimeOffset.FromUnixTimeSeconds(exp.GetInt64()) <= now)
            throw Invalid();
        return Str(claims, "sub") ?? throw Invalid();
    }

    private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Every validation failure is marked definitive, and its message asks the user to sign in
    /// again.
    /// </summary>
    private static PlanAuthException Invalid() => new("サインインの確認に失敗しました。もう一度サインインしてください。", true);
}
