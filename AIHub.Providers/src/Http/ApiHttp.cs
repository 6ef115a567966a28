/*
 * Sends provider requests so they complete once headers arrive, which lets callers stream the
 * body, and turns every failure into a ProviderException. Transport faults go through
 * HttpClients.ToProviderException, and non-success statuses go through HttpErrorMapper.Map using
 * the response body. Parse wraps JSON errors the same way, and ReadInt reads optional numeric
 * fields.
 */
using System.Text.Json;
using AIHub.Core.Models;

namespace AIHub.Providers.Http;

/// <summary>
/// Plumbing shared by cloud-API providers: POST with a cancellable non-buffered request,
/// status→ProviderException mapping, JSON parsing.
/// </summary>
internal static class ApiHttp
{
    /// <summary>
    /// Sends the request and returns once the headers have arrived.
    /// Non-2xx becomes a ProviderException mapped from the status and body.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient http, HttpRequestMessage request, string providerId, CancellationToken ct)
    {
        HttpResponseMessage response;
        // The catch filter lets an OperationCanceledException escape only when the caller's token
        // requested it; any other cancellation or fault is converted.
        try
        {
            response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw HttpClients.ToProviderException(e, providerId);
        }

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            // The body is read before disposal so the mapper can inspect its text, for example for
            // quota or context-length messages; the caller never receives this response.
            string body;
            try
            {
                body = await response.Content.ReadAsStringAsync(ct);
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw HttpClients.ToProviderException(e, providerId);
            }
            finally
            {
                response.Dispose();
            }
            throw new ProviderException(providerId, HttpErrorMapper.Map(status, body),
                $"HTTP {status}", status);
        }

        // On success the caller owns the response and must dispose it, because the body is still
        // unread on the connection.
        return response;
    }

    public static JsonDocument Parse(string json, string providerId)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            throw new ProviderException(providerId, ProviderErrorCode.Unknown,
                "unreadable response: " + e.Message);
        }
    }

    /// <summary>
    /// A missing field, or a non-number such as null or a string, reads as 0; for example
    /// {"count":null} gives 0.
    /// </summary>
    public static int ReadInt(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt32()
            : 0;
}
