/*
 * Classifies a failed HTTP status into a ProviderErrorCode. Case-insensitive substrings of the
 * response body separate codes that share a status.
 */
using AIHub.Core.Models;

namespace AIHub.Providers.Http;

/// <summary>HTTP status (+ body) → <see cref="ProviderErrorCode"/>.</summary>
public static class HttpErrorMapper
{
    public static ProviderErrorCode Map(int status, string body)
    {
        // A null body is treated as empty so the substring checks cannot throw.
        body ??= "";
        // Arms match top to bottom, so 429 checks the quota text before falling back to
        // RateLimited; for example, 429 with "Insufficient_Quota" gives QuotaBillingError. A 400
        // without a known phrase, and any unlisted status, ends as MalformedResponse.
        return status switch
        {
            401 or 403 => ProviderErrorCode.InvalidKey,
            402 => ProviderErrorCode.InsufficientCredit,
            404 => ProviderErrorCode.ModelNotFound,
            429 when Contains(body, "insufficient_quota") => ProviderErrorCode.InsufficientCredit,
            429 => ProviderErrorCode.RateLimited,
            529 => ProviderErrorCode.RateLimited,
            >= 500 and <= 599 => ProviderErrorCode.ServerError,
            // Anthropic signals an exhausted balance as a 400 invalid_request_error
            // (message="Your credit balance is too low..."), NOT a 402 or a 429.
            400 when Contains(body, "credit balance") => ProviderErrorCode.InsufficientCredit,
            400 when Contains(body, "context_length_exceeded")
                     || Contains(body, "maximum context length")
                     || Contains(body, "prompt is too long") => ProviderErrorCode.ContextTooLong,
            _ => ProviderErrorCode.Unknown,
        };
    }

    private static bool Contains(string body, string text) =>
        body.Contains(text, StringComparison.OrdinalIgnoreCase);
}
