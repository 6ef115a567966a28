/*
 * Sorts codex failure text into an error code with case-insensitive substring tests checked in a
 * fixed order. The first group that matches wins, so "429 unauthorized" becomes NotLoggedIn. Null
 * text is treated as empty and yields Unknown. Because these are plain substring tests, "401" also
 * matches inside "14012".
 */
using System.Text.RegularExpressions;
using AIHub.Core.Models;

namespace AIHub.Providers.Codex;

/// <summary>
/// codex の失敗文から要因を推定する。
/// </summary>
public static partial class CodexErrorMapper
{
    public static ProviderErrorCode Map(string text)
    {
        var t = text ?? "";
        if (Has(t, "not logged in") || Has(t, "codex login") ||
            Has(t, "401") || Has(t, "unauthorized") || Has(t, "authentication") ||
            Has(t, "sign in") || Has(t, "log in"))
        {
            return ProviderErrorCode.CliNotLoggedIn;
        }

        if (Has(t, "usage limit") || Has(t, "rate limit") ||
            Has(t, "429") || Has(t, "too many requests"))
        {
            return ProviderErrorCode.RateLimited;
        }

        if (Has(t, "context length") || Has(t, "context window") ||
            Has(t, "maximum context"))
        {
            return ProviderErrorCode.ContextTooLong;
        }

        // Both "model" and one of the three phrases must appear; "not found" alone falls through.
        if (Has(t, "model") && (Has(t, "not supported") || Has(t, "not found") ||
            Has(t, "does not exist")))
        {
            return ProviderErrorCode.ModelNotFound;
        }

        // The bare word "network" matches anywhere, so this group catches broad wording.
        if (Has(t, "error sending request") || Has(t, "stream disconnected") ||
            Has(t, "dns error") || Has(t, "connection refused") ||
            Has(t, "connection reset") || Has(t, "network"))
        {
            return ProviderErrorCode.Offline;
        }

        // Checked last, so "500 rate limit" becomes RateLimited. Word boundaries make "502" match
        // but not "5023".
        if (ServerStatus().IsMatch(t) || Has(t, "server error") || Has(t, "internal server"))
            return ProviderErrorCode.ServerError;

        return ProviderErrorCode.Unknown;
    }

    private static bool Has(string text, string part)
        => text.Contains(part, StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"\b5\d\d\b")]
    private static partial Regex ServerStatus();
}
