/*
 * Builds the browser sign-in address and checks what comes back. Pkce makes the random verifier,
 * its S256 challenge, and the state and nonce values. AuthorizeUrl puts these into the query of
 * the authorize address. After the loopback return, ReadCallback checks that query against the
 * same state and any saved client ID, and yields the code with the client ID to use.
 * PlanTokenResponse then reports whether the issued scope includes the plan permission.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Web;

namespace AIHub.Providers.ChatGptPlan;

public sealed record PlanEndpoints(string AuthBase, string ApiBase)
{
    public static readonly PlanEndpoints Production =
        new("https://auth.openai.com", "https://api.openai.com/v1");

    public string Authorize => AuthBase + "/api/accounts/authorize";
    public string Token => AuthBase + "/api/accounts/oauth/token";
    /// <summary>
    /// Addresses are joined by plain concatenation, so a trailing slash on a base would double the
    /// slash. ApiBase also goes into the authorize query as the resource.
    /// </summary>
    public string Responses => ApiBase + "/responses";
}

/// <summary>ブラウザで手順をやり直してもらえるエラー。</summary>
public sealed class PlanAuthException : Exception
{
    /// <summary>いったんサインアウトしてもう一度、が有効な原因か。</summary>
    public PlanAuthException(string message, bool signInAgain = false) : base(message) => SignInAgain = signInAgain;
    public bool SignInAgain { get; }
}

public sealed record PlanAuthorizeRequest(
    string HostId,
    string? ClientId,
    string? IdTokenHint,
    string RedirectUri,
    string State,
    string Nonce,
    string CodeChallenge);

public sealed record PlanCallback(string Code, string ClientId);

public static class Pkce
{
    /// <summary>32バイトの乱数を base64url にしたもの。</summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>S256 方式のチャレンジ。</summary>
    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>state・nonce。</summary>
    public static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    /// <summary>
    /// This is standard Base64 with the padding removed and "+" and "/" swapped for "-" and "_".
    /// The 32 verifier bytes give 43 characters and the 24 state bytes give 32.
    /// </summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a 43-character text has 43 % 4 = 3, so (4 - 3) % 4 = 1 "=" is
        // added, and a length divisible by 4 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}

/// <summary>
/// ChatGPT のサインインに使う認可 URL の組み立てと、戻り値の読み取り。
/// </summary>
public static class PlanAuth
{
    /// <summary>登録に使うアプリ名。</summary>
    public const string AppName = "AIHub";
    public const string DynamicClient = "dynamic_agent_client";
    public const string Scope = "openid profile email offline_access resource.invoke chatgpt.tokens.use.direct";
    /// <summary>返ってきたscopeにこれがなければ使えない。</summary>
    public const string PlanScope = "chatgpt.tokens.use.direct";

    public static string AuthorizeUrl(PlanEndpoints endpoints, PlanAuthorizeRequest r)
    {
        // Without a saved client ID, the dynamic client name and the app name hint are sent.
        // id_token_hint goes only with a saved ID, and only when a hint exists.
        var pairs = new List<(string Key, string Value)> { ("client_id", r.ClientId ?? DynamicClient) };
        if (r.ClientId is null) pairs.Add(("agent_name_hint", AppName));
        pairs.Add(("ext_agent_host_id", r.HostId));
        if (r.ClientId is not null && r.IdTokenHint is not null) pairs.Add(("id_token_hint", r.IdTokenHint));
        pairs.AddRange(
        [
            ("response_type", "code"),
            ("redirect_uri", r.RedirectUri),
            ("scope", Scope),
            ("resource", endpoints.ApiBase),
            ("state", r.State),
            ("nonce", r.Nonce),
            ("code_challenge_method", "S256"),
            ("code_challenge", r.CodeChallenge),
        ]);
        // Each key and value is percent-escaped, so the spaces in Scope become %20 and the
        // redirect address travels as a single value.
        var query = string.Join('&', pairs.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
        return endpoints.Authorize + "?" + query;
    }

    /// <summary>
    /// ブラウザが戻ってきた query(?以降)を読む。state が違えば断る。
    /// 保存済みのIDがあればそれを使い、別の登録が返ってきたら断る。
    /// </summary>
    public static PlanCallback ReadCallback(string query, string expectedState, string? savedClientId)
    {
        var q = HttpUtility.ParseQueryString(query);
        // State is compared first, so a reply with the wrong state is refused even if it carries
        // an error or a code.
        if (q["state"] != expectedState) throw new PlanAuthException("サインインの確認に失敗しました。もう一度サインインしてください。");
        if (q["error"] is { } error)
        {
            throw new PlanAuthException(error == "access_denied"
                ? "サインインがキャンセルされました。"
                : "サインインできませんでした。");
        }

        var code = q["code"] ?? throw new PlanAuthException("サインインできませんでした。");
        var clientId = q["client_id"];
        // With no saved ID, the callback must supply client_id. With a saved ID, a missing
        // client_id is accepted and the saved ID is returned; only a different value is refused.
        if (savedClientId is null)
        {
            return new PlanCallback(code, clientId ?? throw new PlanAuthException("登録が終わっていません。もう一度サインインしてください。"));
        }

        if (clientId is not null && clientId != savedClientId)
        {
            // 期待と違う登録が返ってきた。保存済みのIDは触らず、直させる側へ任せる。
            throw new PlanAuthException("別の登録が返ってきました。もう一度サインインしてください。");
        }

        return new PlanCallback(code, savedClientId);
    }
}

public sealed record PlanTokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("id_token")] string IdToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn,
    [property: JsonPropertyName("scope")] string Scope)
{
    /// <summary>
    /// A null scope counts as empty and gives false. The scope is split on single spaces and needs
    /// an exact token, so "openid chatgpt.tokens.use.direct" passes but "chatgpt.tokens.use" alone
    /// does not.
    /// </summary>
    public bool AllowsPlanUsage => (Scope ?? "").Split(' ').Contains(PlanAuth.PlanScope);
}
