/*
 * Builds a Responses-style request from earlier turns plus the new prompt, posts it with the
 * access token as a bearer, and reads the reply as server-sent events. Text deltas are yielded as
 * they arrive, and token usage is yielded once the response completes. Failure events become a
 * ProviderException whose code MapError picks by searching the event's raw JSON. Reading stops at
 * the completion event.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using AIHub.Core.Models;
using AIHub.Providers.Api;
using AIHub.Providers.Http;

namespace AIHub.Providers.ChatGptPlan;

/// <summary>Streamed calls to the ChatGPT subscription endpoint, which speaks the Responses
/// API with the access token as a bearer. It's the same wire format as the API client, so it
/// shares the token pipeline in <see cref="ApiHttp"/>.</summary>
public sealed class ResponsesClient
{
    public const string ProviderId = "chatgpt-plan";

    private readonly HttpClient http;
    private readonly PlanEndpoints endpoints;

    public ResponsesClient(HttpClient http, PlanEndpoints endpoints)
    {
        this.http = http;
        this.endpoints = endpoints;
    }

    /// <summary>
    /// Matches substrings in the whole event's raw JSON, case-sensitively, and the first hit wins;
    /// a body holding both "usage_limit" and "context_length" maps to RateLimited, and text
    /// matching none gives RequestFailed.
    /// </summary>
    private static ProviderErrorCode MapError(JsonElement root)
    {
        var raw = root.GetRawText();
        if (raw.Contains("rate_limit", StringComparison.Ordinal) || raw.Contains("usage_limit", StringComparison.Ordinal))
            return ProviderErrorCode.RateLimited;
        if (raw.Contains("context_length", StringComparison.Ordinal))
            return ProviderErrorCode.ContextTooLong;
        if (raw.Contains("model_not_found", StringComparison.Ordinal))
            return ProviderErrorCode.ModelNotFound;
        return ProviderErrorCode.Unknown;
    }

    public async IAsyncEnumerable<ApiDelta> StreamAsync(
        string accessToken,
        string model,
        IReadOnlyList<ChatTurn> history,
        string prompt,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Each history turn becomes a user message and then an assistant message, so two turns
        // plus the prompt give five entries in conversation order.
        var input = new List<object>();
        foreach (var turn in history)
        {
            input.Add(new { role = "user", content = turn.Prompt });
            input.Add(new { role = "assistant", content = turn.Reply });
        }

        input.Add(new { role = "user", content = prompt });

        var body = JsonSerializer.Serialize(new
        {
            model,
            input,
            store = false,
            stream = true
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, this.endpoints.Responses);
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        using var response = await ApiHttp.SendAsync(this.http, request, ProviderId, ct);
        await using var stream = await response.Content.ReadAsStreamAsync(ct);

        var complete = false;
        await foreach (var evt in SseReader.ReadAsync(stream, ct))
        {
            // Empty data and the "[DONE]" sentinel are skipped before parsing, since neither is a
            // JSON object.
            if (evt.Data.Length == 0 || evt.Data == "[DONE]")
                continue;

            using var payload = ApiHttp.Parse(evt.Data, ProviderId);
            var root = payload.RootElement;

            // The payload's own "type" field takes precedence, and the SSE event name is used only
            // when that field is absent.
            var type = root.TryGetProperty("type", out var typeProp)
                ? typeProp.GetString()
                : evt.Event;

            switch (type)
            {
                case "response.output_text.delta":
                    // GetProperty throws if a delta event has no "delta" field.
                    yield return new ApiDelta(root.GetProperty("delta").GetString(), null);
                    break;

                case "response.completed":
                    // Usage is yielded only when it is an object, but a completed event ends the
                    // stream either way.
                    if (root.TryGetProperty("response", out var done) &&
                        done.TryGetProperty("usage", out var u) &&
                        u.ValueKind == JsonValueKind.Object)
                    {
                        yield return new ApiDelta(null,
                            new UsageInfo(ApiHttp.ReadInt(u, "input_tokens"), ApiHttp.ReadInt(u, "output_tokens")));
                    }
                    complete = true;
                    break;

                case "response.failed":
                case "response.incomplete":
                case "error":
                    // Only these three event types fail the call; other types fall through the
                    // switch and are ignored.
                    throw new ProviderException(ProviderId, MapError(root));
            }

            // Leaving the loop right after completion stops reading any further events, and the
            // using declarations then dispose the stream and response.
            if (complete)
                break;
        }
    }
}
