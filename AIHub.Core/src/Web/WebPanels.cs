/*
 * Holds the built-in catalogue of web panels and overlays saved overrides onto it to give
 * effective views. It turns a question into a send plan, either a URL with the escaped text filled
 * in or a URL plus a clipboard paste, and validates URL templates before they are stored.
 */
using AIHub.Core.Bridge;
using AIHub.Core.Settings;

namespace AIHub.Core.Web;

/// <summary>Webパネルごとの上書き設定。null の項目は既定値のまま。</summary>
public sealed record WebPanelSettings(
    string? UrlTemplate = null,
    bool? External = null,
    bool? Enabled = null);

/// <summary>設定を重ねた後の実効値。一覧・送信はこの像で答える。</summary>
public sealed record WebPanelView(
    string Id,
    string Name,
    string Color,
    string Initials,
    string UrlTemplate,
    string HomeUrl,
    bool External,
    bool Enabled,
    string Note);

/// <summary>送り1件の仕様。CopyToClipboard のときは本文をクリップボードへ貼る。</summary>
public sealed record WebSendPlan(string Url, bool CopyToClipboard);

public static class WebPanels
{
    public const string QueryToken = "{q}";
    public const int MaxUrlLength = 6000; // これを超えるなら開かず貼る札へ倒す

    private const string HistoryNote = "履歴が公式アプリにも残ります";

    /// <summary>
    /// Checks the catalogue only, so a disabled panel still counts.
    /// </summary>
    public static bool IsWebId(string id) => Defaults.Any(d => d.Id == id);

    /// <summary>
    /// Both defaults start disabled, so with no overrides this list is empty.
    /// </summary>
    public static IReadOnlyList<WebPanelView> Views(HubSettings settings) =>
        Defaults.Select(d => Apply(d, settings)).Where(v => v.Enabled).ToList();

    public static WebPanelView ViewOf(HubSettings settings, string id)
    {
        var found = Defaults.FirstOrDefault(d => d.Id == id);
        if (found == null) throw new HubException("badArgs", id + " は Webパネルではありません。");
        return Apply(found, settings);
    }

    /// <summary>テンプレートに質問の場所が無い、または URL が長すぎるときは貼り付けに倒す。</summary>
    public static WebSendPlan BuildSend(WebPanelView view, string text)
    {
        // Without the token the template is opened as is and the text is pasted instead.
        if (!view.UrlTemplate.Contains(QueryToken, StringComparison.Ordinal))
            return new WebSendPlan(view.UrlTemplate, true);
        var url = view.UrlTemplate.Replace(QueryToken, Uri.EscapeDataString(text), StringComparison.Ordinal);
        if (url.Length > MaxUrlLength) return new WebSendPlan(view.HomeUrl, true);
        return new WebSendPlan(url, false);
    }

    /// <summary>送り先のテンプレートを検める。https の絶対アドレスで、空白・ユーザー情報を含まぬこと。</summary>
    public static string CheckTemplate(string template)
    {
        var trimmed = template.Trim();
        // The token is swapped only for parsing; the trimmed template keeps it, and a template
        // without it is still accepted.
        var probe = trimmed.Replace(QueryToken, "q", StringComparison.Ordinal);
        if (trimmed.Any(char.IsWhiteSpace) || !Uri.TryCreate(probe, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            throw new HubException("badArgs", "https で始まるアドレスを入れてください（質問の場所は {q}）。");
        return trimmed;
    }

    private static WebPanelView Apply(WebPanelView d, HubSettings settings)
    {
        // Each null override falls back to the default; Name, Color, Initials, HomeUrl and Note
        // are never overridden.
        if (!settings.WebPanels.TryGetValue(d.Id, out var s)) return d;
        return d with
        {
            UrlTemplate = s.UrlTemplate ?? d.UrlTemplate,
            External = s.External ?? d.External,
            Enabled = s.Enabled ?? d.Enabled
        };
    }

    /// <summary>
    /// Catalogue order sets the order Views returns.
    /// </summary>
    private static readonly WebPanelView[] Defaults =
    [
        new("web:claude", "Claude", "#D97757", "Cl", "https://claude.ai/new?q={q}", "https://claude.ai/new",
            External: true, Enabled: false, Note: HistoryNote + "。ログインはふだんのブラウザで行います"),
        new("web:chatgpt", "ChatGPT", "#10A37F", "GP", "https://chatgpt.com/?q={q}", "https://chatgpt.com/",
            External: false, Enabled: false, Note: HistoryNote)
    ];
}
