/*
 * Sorts a server error into a ProviderErrorCode from its kind name and message text. Checks run in
 * a fixed order and the first match wins: auth, rate limit, context length, model, network, server
 * status, otherwise Unknown.
 */
using System.Text.RegularExpressions;
using AIHub.Core.Models;

namespace AIHub.Providers.CodexAppServer;

/// <summary>
/// エラーメッセージから ProviderErrorCode 相当への分類。
/// <para>
/// 判定に使うのはサーバーが返すエラーの区分名とメッセージの文字列だけ。
/// 合図がどれにも当たらないときは <see cref="ProviderErrorCode.Unknown"/> に落とす。
/// </para>
/// </summary>
public static partial class AppServerErrorMapper
{
    public static ProviderErrorCode Map(string? kind, string? message)
    {
        // kind is lowercased and matched ordinally, while message matches ignore case; null inputs
        // act as empty strings.
        var tag = (kind ?? "").ToLowerInvariant();
        var text = message ?? "";

        // 認証: 取り消し・ログイン切れ。
        if (tag.Contains("unauthorized") || Has(text, "not logged in") || Has(text, "401")
            || Has(text, "unauthorized") || Has(text, "sign in") || Has(text, "log in"))
        {
            return ProviderErrorCode.CliNotLoggedIn;
        }

        // 使用上限・受付制限・過負荷はまとめて RateLimited にする。
        if (tag.Contains("usagelimit") || tag.Contains("ratelimit") || tag.Contains("overloaded")
            || Has(text, "usage limit") || Has(text, "rate limit") || Has(text, "429"))
        {
            return ProviderErrorCode.RateLimited;
        }

        if (tag.Contains("contextwindow") || Has(text, "context length") || Has(text, "context window"))
            return ProviderErrorCode.ContextTooLong;

        // 未知のモデル。「model」と「not supported」や「not found」が同じ文面に現れるとき。
        if (Has(text, "model") && (Has(text, "not supported") || Has(text, "not found") || Has(text, "does not exist")))
            return ProviderErrorCode.ModelNotFound;

        // 接続。
        if (tag.Contains("connectionfailed") || tag.Contains("disconnected")
            || Has(text, "error sending request") || Has(text, "dns error") || Has(text, "network"))
        {
            return ProviderErrorCode.Offline;
        }

        if (tag.Contains("internalservererror") || tag.Contains("serverunavailable")
            || ServerStatus().IsMatch(text))
        {
            return ProviderErrorCode.ServerError;
        }

        return ProviderErrorCode.Unknown;
    }

    // メッセージに 5xx の HTTP ステータスが含まれる場合。
    [GeneratedRegex(@"\b5\d\d\b")]
    private static partial Regex ServerStatus();

    private static bool Has(string text, string part)
        => text.Contains(part, StringComparison.OrdinalIgnoreCase);
}
