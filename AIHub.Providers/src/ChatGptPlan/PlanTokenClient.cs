/*
 * Posts an OAuth form to the token endpoint, either trading an authorization code and its PKCE
 * verifier or redeeming a refresh token, and deserializes the JSON reply into a PlanTokenResponse.
 * Both public methods build their form and pass it to the shared PostAsync. PostAsync turns a
 * non-success status into a PlanAuthException that carries a Japanese message and a flag marking
 * whether the refusal is definitive. ErrorDetail pulls a short reason out of JSON error bodies,
 * and only the code-exchange message uses it.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIHub.Providers.ChatGptPlan;

public sealed class PlanTokenClient(HttpClient http, PlanEndpoints endpoints)
{
    public Task<PlanTokenResponse> ExchangeAsync(string clientId, string code, string verifier,
        string redirectUri, CancellationToken ct) => PostAsync(false, new[]
        {
            new KeyValuePair<string, string>("grant_type", "authorization_code"),
            new("client_id", clientId), new("code", code), new("code_verifier", verifier),
            new("redirect_uri", redirectUri), new("resource", endpoints.ApiBase)
        }, ct);

    public Task<PlanTokenResponse> RefreshAsync(string clientId, string refreshToken,
        CancellationToken ct) => PostAsync(true, new[]
        {
            new KeyValuePair<string, string>("grant_type", "refresh_token"),
            new("client_id", clientId), new("refresh_token", refreshToken),
            new("resource", endpoints.ApiBase)
        }, ct);

    private async Task<PlanTokenResponse> PostAsync(bool refresh,
        KeyValuePair<string, string>[] form, CancellationToken ct)
    {
        using var response = await http.PostAsync(endpoints.Token, new FormUrlEncodedContent(form), ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var code = (int)response.StatusCode;
            // A refusal counts as definitive when the body names invalid_grant or
            // refresh_token_reused, or when the status is 400 or 401. For example, a 500 whose
            // body has neither marker yields false.
            var definitive = body.Contains("invalid_grant", StringComparison.Ordinal)
                             || body.Contains("refresh_token_reused", StringComparison.Ordinal)
                             || code is 400 or 401;
            var detail = ErrorDetail(body);
            // A failed refresh gets a fixed sign-in-again message with no status. A failed code
            // exchange shows the status and any detail; for example, status 400 with detail
            // invalid_grant produces "HTTP 400：invalid_grant".
            var message = refresh ? "ChatGPT のサインインが切れました。もう一度サインインしてください。"
                                  : $"ChatGPT のサインインを OpenAI に断られました（HTTP {code}{(detail.Length > 0 ? "：" + detail : "")}）。";
            throw new PlanAuthException(message, definitive);
        }
        // A body that is the JSON literal null deserializes to null, and it is reported as
        // unreadable with definitive set to false.
        return JsonSerializer.Deserialize<PlanTokenResponse>(body)
               ?? throw new PlanAuthException("サインインの応答を読めませんでした。", false);
    }

    // HTMLの本文（保護機能のページ等）には触れないよう、JSONに読めたものに限る
    private static string ErrorDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Msg accepts either a string property or an object whose message property holds the
            // text. Any other shape gives null.
            string? Msg(string name) => root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty(name, out var e)
                ? e.ValueKind == JsonValueKind.String ? e.GetString()
                : e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m) ? m.GetString() : null
                : null;
            // Blank parts are dropped and each kept part is cut to 200 characters, so the result
            // is empty when neither field yields text.
            var parts = new[] { Msg("error"), Msg("error_description") }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Length > 200 ? s[..200] : s);
            return string.Join(" ", parts);
        }
        catch (JsonException)
        {
            // A non-JSON body that starts with < is reported by a fixed phrase, and any other
            // non-JSON body by an empty string, so raw body text never reaches the message.
            return body.TrimStart().StartsWith('<') ? "保護機能のページが返りました" : "";
        }
    }
}
