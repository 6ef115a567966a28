/*
 * Reads the account state and runs browser sign-in and sign-out over the shared JSON-RPC client.
 * ReadAsync turns the account/read result into an AppServerAccount. LoginWithChatGptAsync
 * subscribes to notifications and asks the server for an authorization URL. It then opens that URL
 * through the supplied callback and waits for account/login/completed, a timeout or cancellation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIHub.Providers.CodexAppServer;

/// <summary>account/read で読んだ認証状態。</summary>
public sealed record AppServerAccount(bool LoggedIn, string? AuthType, string? PlanType, bool RequiresOpenAiAuth)
{
    /// <summary>未ログインで、かつ OpenAI の認証が求められているとき true。</summary>
    public bool NeedsLogin => !LoggedIn && RequiresOpenAiAuth;
}

/// <summary>
/// アカウント認証。ChatGPT ログインはブラウザで認可ページを開き、完了通知が来るまで待つ。
/// </summary>
public sealed class AppServerAuth
{
    // ログイン完了の通知が来ないまま放置されたとき、待ち続けないための上限。
    private static readonly TimeSpan DefaultLoginTimeout = TimeSpan.FromMinutes(5);

    private readonly JsonRpcClient _rpc;
    private readonly Action<string>? _openUrl;

    public AppServerAuth(JsonRpcClient rpc, Action<string>? openUrl)
    {
        _rpc = rpc;
        _openUrl = openUrl;
    }

    /// <summary>現在の認証状態を読む。</summary>
    public async Task<AppServerAccount> ReadAsync(CancellationToken ct)
    {
        var result = await _rpc.RequestAsync("account/read", new JsonObject { ["refreshToken"] = false }, ct);

        // Only a literal JSON true counts; a missing field, false or any other kind gives false.
        var requiresOpenAiAuth = result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("requiresOpenaiAuth", out var r)
            && r.ValueKind == JsonValueKind.True;

        // LoggedIn depends only on account being an object; a null or absent account means signed
        // out, and NeedsLogin is then true only if requiresOpenaiAuth was true.
        if (result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("account", out var account)
            && account.ValueKind == JsonValueKind.Object)
        {
            return new AppServerAccount(
                LoggedIn: true,
                AuthType: Str(account, "type"),
                PlanType: Str(account, "planType"),
                RequiresOpenAiAuth: requiresOpenAiAuth);
        }
        return new AppServerAccount(false, null, null, requiresOpenAiAuth);
    }

    /// <summary>
    /// ブラウザ認証を始め、認可ページを開く。
    /// 認証の完了通知が来るまで待つ。
    /// </summary>
    public async Task<LoginOutcome> LoginWithChatGptAsync(CancellationToken ct, TimeSpan? timeout = null)
    {
        // TrySetResult below means only the first completion notification counts, and
        // RunContinuationsAsynchronously keeps the awaiting code from resuming inside the
        // notification handler's call.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNotification(RpcNotification n)
        {
            if (n.Method == "account/login/completed")
            {
                // success must be literal true; a completion without it counts as a failed login.
                done.TrySetResult(n.Params.ValueKind == JsonValueKind.Object
                                  && n.Params.TryGetProperty("success", out var s)
                                  && s.ValueKind == JsonValueKind.True);
            }
        }

        // Subscribing before account/login/start means a completion notification cannot go
        // unobserved between the request and the wait.
        _rpc.NotificationReceived += OnNotification;
        try
        {
            var started = await _rpc.RequestAsync("account/login/start",
                new JsonObject { ["type"] = "chatgpt" }, ct);

            var authUrl = started.ValueKind == JsonValueKind.Object ? Str(started, "authUrl") : null;
            // A missing, relative or non-https URL returns NoLoginPage without opening anything.
            if (!Uri.TryCreate(authUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return LoginOutcome.NoLoginPage;
            }

            _openUrl?.Invoke(uri.AbsoluteUri);

            try
            {
                // The wait defaults to five minutes. A timeout raises TimeoutException, mapped
                // below, while cancelling ct propagates OperationCanceledException.
                return await done.Task.WaitAsync(timeout ?? DefaultLoginTimeout, ct)
                    ? LoginOutcome.Succeeded
                    : LoginOutcome.Failed;
            }
            catch (TimeoutException)
            {
                return LoginOutcome.TimedOut;
            }
        }
        finally
        {
            _rpc.NotificationReceived -= OnNotification;
        }
    }

    /// <summary>ログアウトする。</summary>
    public async Task LogoutAsync(CancellationToken ct)
    {
        await _rpc.RequestAsync("account/logout", null, ct);
    }

    /// <summary>
    /// Unlike AppServerApprovals.Str this does not check the kind first, and
    /// JsonElement.TryGetProperty throws on non-objects, so both callers check for an object before
    /// calling it.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
