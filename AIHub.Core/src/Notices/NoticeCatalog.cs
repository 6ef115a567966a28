/*
 * Turns a provider error code into one user-facing notice: a short Japanese sentence plus exactly
 * one next-step action, tagged with the provider's id. The action instances are built once as
 * static fields and shared across codes, so several codes point at the same action object.
 */
using AIHub.Core.Models;

namespace AIHub.Core.Notices;

/// <summary>
/// エラーコードから（やさしい文, やること1つ）の形に作る表。<para/>
/// <b>金額は一切書かない。</b> 本物の数字は返ってこないから、本物より弱い数を
/// 置くくらいなら空にして、そのパネル自体を出さない。
/// </summary>
public static class NoticeCatalog
{
    /// <summary>
    /// Each action pairs an id with its Japanese label; Resend alone serves four codes and the
    /// fallback arm.
    /// </summary>
    private static readonly NoticeAction ReenterKey = new("reenterKey", "キーを入れ直す");
    private static readonly NoticeAction OpenBilling = new("openBilling", "料金のページを開く");
    private static readonly NoticeAction Resend = new("resend", "もう一度送る");
    private static readonly NoticeAction PickModel = new("pickModel", "モデルを選び直す");
    private static readonly NoticeAction NewChat = new("newChat", "新しいチャット");
    private static readonly NoticeAction StartServer = new("startServer", "起動する");
    private static readonly NoticeAction InstallHelp = new("installHelp", "入れ方を見る");
    private static readonly NoticeAction Login = new("login", "ログインする");
    private static readonly NoticeAction ResendWithEdits = new("resendWithEdits", "編集を許可して送り直す");
    private static readonly NoticeAction PickFolder = new("pickFolder", "フォルダを選ぶ");

    public static Notice ForError(ProviderErrorCode code, string providerId, string providerName)
    {
        // Any code without its own arm, including unlisted values, falls to the last arm: a
        // generic sentence with Resend. Six bodies, such as Offline and WorkingDirMissing, do not
        // mention providerName, but the notice still carries providerId.
        var (body, action) = code switch
        {
            ProviderErrorCode.InvalidKey =>
                ($"{providerName} の API キーが正しくないようです。", ReenterKey),
            ProviderErrorCode.InsufficientCredit =>
                ($"{providerName} の API の残高が足りません。", OpenBilling),
            ProviderErrorCode.RateLimited =>
                ($"{providerName} が混み合っています。少し待ってから送ってください。", Resend),
            ProviderErrorCode.ServerError =>
                ($"{providerName} のサーバーが応答していません。", Resend),
            ProviderErrorCode.Offline =>
                ("ネットにつながっていません。", Resend),
            ProviderErrorCode.ModelNotFound =>
                ("選んでいたモデルが使えなくなりました。", PickModel),
            ProviderErrorCode.ContextTooLong =>
                ("会話が長くなりすぎました。新しいチャットで続けてください。", NewChat),
            ProviderErrorCode.Stalled =>
                ("返答が止まっています。", Resend),
            ProviderErrorCode.LocalServerDown =>
                ($"{providerName} が起動していません。", StartServer),
            ProviderErrorCode.CliNotFound =>
                ($"{providerName} が見つかりませんでした。", InstallHelp),
            ProviderErrorCode.CliNotLoggedIn =>
                ($"{providerName} にログインしていません。", Login),
            ProviderErrorCode.PermissionDenied =>
                ("「読むだけ」のため、ファイルを編集できませんでした。", ResendWithEdits),
            ProviderErrorCode.WorkingDirMissing =>
                ("作業フォルダが見つかりません。", PickFolder),
            _ =>
                ($"{providerName} でエラーが起きました。", Resend),
        };
        // The code is the enum member's name in camelCase, so InvalidKey becomes invalidKey and
        // CliNotLoggedIn becomes cliNotLoggedIn; renaming a member changes the id. Actions always
        // holds exactly one element.
        return new Notice(
            Code: System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(code.ToString()),
            Text: body,
            Actions: [action],
            ProviderId: providerId);
    }
}
