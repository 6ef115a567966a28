/*
 * Results that a login attempt can end with.
 */
namespace AIHub.Providers.CodexAppServer;

public enum LoginOutcome
{
    Succeeded,
    Failed,
    TimedOut,
    NoLoginPage, // authUrl が取れない（想定外形状）→ 手動ログインへ
}
