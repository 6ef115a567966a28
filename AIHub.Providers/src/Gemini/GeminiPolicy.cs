/*
 * The provider id whose command-line login is blocked, and the Japanese message that sends users
 * to the API row instead.
 */
namespace AIHub.Providers.Gemini;

/// <summary>Gemini CLI のログイン規約ブロック。</summary>
public static class GeminiPolicy
{
    public const string ProviderId = "gemini-cli";

    public const string BlockedMessage =
        "Google の規約上、Gemini CLI のログインは他社のアプリから使えません。"
        + "「Gemini（API）」の行を使ってください。";
}
