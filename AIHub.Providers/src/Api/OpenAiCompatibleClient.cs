/*
 * Talks to a chat-completions-style HTTP service: it lists model ids from /models and streams
 * reply text and token counts from /chat/completions as server-sent events. Every request is built
 * by NewRequest from the trimmed base URL plus a path, with an optional bearer key and one Accept
 * type. ApiHttp sends the request and parses the JSON, tagged with the provider id. StreamAsync
 * turns each event into ApiDelta values: a text-only delta for a reply chunk and a usage-only
 * delta when a chunk carries token counts.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AIHub.Core.Models;
using AIHub.Providers.Http;

namespace AIHub.Providers.Api;

/// <summary>
/// Chat Completions 互換の汎用クライアント。
/// </summary>
public sealed class OpenAiCompatibleClient : IChatApiClient
{
    private readonly HttpClient _http;
    private readonly string? _apiKey;
    private readonly string _providerId;
    private readonly string _base;

    public OpenAiCompatibleClient(HttpClient http, string baseUrl, string? apiKey, string providerId)
    {
        _http = http;
        _apiKey = apiKey;
        _providerId = providerId;
        // Trailing slashes are trimmed so that a base ending in "/v1/" plus "/models" gives
        // "/v1/models" rather than "/v1//models".
        _base = baseUrl.TrimEnd('/');
    }

    public async Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct)
    {
        using var msg = NewRequest(HttpMethod.Get, "/models", null, "application/json");
        using var resp = await ApiHttp.SendAsync(_http, msg, _providerId, ct);
        using var doc = ApiHttp.Parse(await resp.Content.ReadAsStringAsync(ct), _providerId);
        // A reply without a "data" array yields an empty list instead of an error.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        // Entries without an "id" map to null, and OfType<string> then drops them.
        return data.EnumerateArray()
                   .Select(m => m.TryGetProperty("id", out var id) ? id.GetString() : null)
                   .OfType<string>().ToList();
    }

    public async IAsyncEnumerable<ApiDelta> StreamAsync(
        ApiChatRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = request.Model,
            ["messages"] = request.Messages.Select(m => new { role = m.Role, content = m.Content }).ToList(),
            ["stream"] = true,
            // usage を終端チャンクに含めてもらう
            ["stream_options"] = new { include_usage = true },
        };
        // max_tokens is sent only when positive, so zero or a negative value leaves the limit out
        // of the body.
        if (request.MaxOutputTokens > 0) body["max_tokens"] = request.MaxOutputTokens;

        using var msg = NewRequest(HttpMethod.Post, "/chat/completions", JsonContent.Create(body), "text/event-stream");
        using var resp = await ApiHttp.SendAsync(_http, msg, _providerId, ct);
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);

        await foreach (var evt in SseReader.ReadAsync(stream, ct))
        {
            // The "[DONE]" sentinel ends the enumeration at once, so no further events are read.
            if (evt.Data == "[DONE]") yield break;

            using (var doc = ApiHttp.Parse(evt.Data, _providerId))
            {
                var root = doc.RootElement;
                // An error object inside a chunk becomes a ProviderException mapped as status 500,
                // carrying the raw event data.
                if (root.TryGetProperty("error", out _))
                    throw new ProviderException(_providerId,
                        HttpErrorMapper.Map(500, evt.Data), "error in stream");

                if (root.TryGetProperty("choices", out var choices)
                    && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
                {
                    // Only the first choice is read, and any others are ignored.
                    var choice = choices[0];
                    if (choice.TryGetProperty("delta", out var delta) && delta.TryGetProperty("content", out var content)
                        && content.ValueKind == JsonValueKind.String)
                    {
                        var text = content.GetString();
                        // Null or empty text yields nothing, so consumers never receive empty text
                        // deltas.
                        if (!string.IsNullOrEmpty(text)) yield return new ApiDelta(text, null);
                    }
                }
                // A chunk carrying both text and usage yields two deltas: the text first, then the
                // usage.
                if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                {
                    yield return new ApiDelta(null, new UsageInfo(
                        ApiHttp.ReadInt(usage, "prompt_tokens"),
                        ApiHttp.ReadInt(usage, "completion_tokens")));
                }
            }
        }
    }

    private HttpRequestMessage NewRequest(HttpMethod method, string path, HttpContent? content, string accept)
    {
        var message = new HttpRequestMessage(method, _base + path) { Content = content };
        // The Authorization header is added only when a key was given.
        if (_apiKey is not null) message.Headers.Authorization = new("Bearer", _apiKey);
        message.Headers.Accept.Add(new(accept));
        return message;
    }
}
