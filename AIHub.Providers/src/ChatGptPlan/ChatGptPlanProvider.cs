/*
 * Connects a chat provider to a ChatGPT plan: it signs the user in through a browser and a
 * loopback listener with PKCE, keeps the resulting tokens as one JSON session in the secret store
 * under the provider id, and streams answers. SignInAsync loads or creates the session, exchanges
 * the callback code, checks that the plan may be used and validates the ID token before saving.
 * AskAsync first gets a token from FreshTokenAsync, which refreshes near expiry behind a one-slot
 * semaphore and signs out when a refresh demands a new sign-in. Every status change goes through
 * SetStatus, which also raises StatusChanged.
 */
using System.Runtime.CompilerServices;
using System.Text;
using AIHub.Core.Catalog;
using AIHub.Core.Models;
using AIHub.Core.Settings;
using AIHub.Providers.Api;

using AIHub.Core.Chats;

namespace AIHub.Providers.ChatGptPlan;

/// <summary>
/// ChatGPT プランで使う窓口（ログインして使う方法）。
///
/// <para>
/// 流れを組む <see cref="ResponsesClient"/> に、手に入れたトークンと ChatGPT 向けの届け口を渡して使う。
/// </para>
/// </summary>
public sealed class ChatGptPlanProvider : IAiProvider
{
    /// <summary>サインインの待ち時間。ここを過ぎたら打ち切る。</summary>
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// <summary>期限のこの手前まで来ていれば、聞く前にトークンを入れ替える。</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    private readonly ProviderDefinition _def;
    private readonly SecretStore _secrets;
    private readonly HttpClient _http;
    private readonly Action<string> _openBrowser;
    private readonly IdTokenValidator? _validator;
    private readonly PlanEndpoints _endpoints;
    private readonly TimeProvider _time;
    /// <summary>
    /// One slot, so concurrent asks refresh one at a time; a second waiter reloads the session the
    /// first one saved and usually returns the new token without refreshing again.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);
    /// <summary>
    /// Stays Unknown until EnsureReadyAsync, sign-in, sign-out or an ask sets it.
    /// </summary>
    private ProviderStatus _status = new(ProviderState.Checking, null);

    /// <param name="openBrowser">サインインの画面を開く方法。テストでは画面を開かない方法を渡す。</param>
    public ChatGptPlanProvider(ProviderDefinition def, SecretStore secrets, HttpClient http, Action<string> openBrowser,
        PlanEndpoints? endpoints = null, TimeProvider? time = null, IdTokenValidator? validator = null)
    {
        _def = def;
        _secrets = secrets;
        _http = http;
        _openBrowser = openBrowser;
        _validator = validator;
        _endpoints = endpoints ?? PlanEndpoints.Production;
        _time = time ?? TimeProvider.System;
    }

    public string Id => _def.Id;
    public string Name => _def.Name;
    public ProviderKind Kind => ProviderKind.Plan;
    public ProviderStatus Status => _status;
    public event EventHandler<ProviderStatus>? StatusChanged;

    /// <summary>持っているサインインが使えるかを測る。</summary>
    public Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct)
    {
        var session = Load();
        // Readiness rests only on a stored refresh token, with no network call or expiry check; an
        // expired access token still reports Ready because the refresh happens at ask time. Load
        // may itself create and save a new session here.
        SetStatus(session.RefreshToken is null
            ? new ProviderStatus(ProviderState.NeedsSetup, "ChatGPT でサインインしてください", ProviderErrorCode.CliNotLoggedIn)
            : new ProviderStatus(ProviderState.Ready, null));
        return Task.FromResult(_status);
    }

    /// <summary>
    /// ChatGPT の画面でサインインしてもらう。終わったときに使うためのものを受け取り、
    /// ID を確かめてから持っておく。
    /// </summary>
    public async Task SignInAsync(CancellationToken ct)
    {
        var session = Load();
        // The same RedirectUri goes into the authorize URL and the code exchange; the listener is
        // disposed when the method ends, on success or failure.
        using var listener = LoopbackListener.Start(LoopbackListener.PreferredPort);
        var verifier = Pkce.NewVerifier();
        // State ties the callback to this attempt, the nonce is checked inside the ID token, and
        // only the challenge derived from the verifier leaves the app before the exchange.
        var state = Pkce.RandomToken();
        var nonce = Pkce.RandomToken();

        _openBrowser(PlanAuth.AuthorizeUrl(_endpoints, new PlanAuthorizeRequest(
            session.HostId, session.ClientId, session.IdToken, listener.RedirectUri, state, nonce, Pkce.Challenge(verifier))));

        string rawUrl;
        try
        {
            rawUrl = await listener.WaitAsync(SignInTimeout, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates a timeout from the caller's own cancellation, which propagates
            // unchanged.
            throw new PlanAuthException("5 分以内にサインインが終わりませんでした。もう一度「ログイン」を押してください。", signInAgain: false);
        }

        var callback = PlanAuth.ReadCallback(rawUrl, state, session.ClientId);

        // 登録の写しはできたので、すぐに持っておく
        session = session with { ClientId = callback.ClientId };
        // Saved before the exchange so the client id survives even if the later steps throw.
        Save(session);

        var tokens = await new PlanTokenClient(_http, _endpoints).ExchangeAsync(
            callback.ClientId, callback.Code, verifier, listener.RedirectUri, ct);

        if (!tokens.AllowsPlanUsage)
            throw new PlanAuthException("このアカウントでは、ChatGPT のプランを他のアプリで使う許可が出ませんでした（Go・Plus・Pro が必要なことがあります）。", signInAgain: false);

        var validator = _validator ?? IdTokenValidator.ForProduction(_http, _endpoints);
        var account = await validator.ValidateAsync(
            tokens.IdToken ?? throw new PlanAuthException("サインインの応答に ID がありません。", signInAgain: false),
            callback.ClientId, nonce, _time.GetUtcNow(), ct);

        // Expiry is local time plus ExpiresIn seconds: ExpiresIn 3600 at 10:00 gives 11:00. HostId
        // is carried over by the with expression.
        Save(session with
        {
            ClientId = callback.ClientId,
            AccessToken = tokens.AccessToken,
            RefreshToken = tokens.RefreshToken,
            IdToken = tokens.IdToken,
            ExpiresAt = _time.GetUtcNow().AddSeconds(tokens.ExpiresIn),
            Account = account,
        });
        SetStatus(new ProviderStatus(ProviderState.Ready, null));
    }

    /// <summary>サインインを外す。受け取ったトークンは消える。</summary>
    public void SignOut()
    {
        // 端末の印と登録の写しは残しておく
        var session = Load();
        // Only HostId and ClientId are kept; every token becomes null and ExpiresAt its default.
        Save(new PlanSession(session.HostId, session.ClientId));
        SetStatus(new ProviderStatus(ProviderState.NeedsSetup, "ChatGPT でサインインしてください", ProviderErrorCode.CliNotLoggedIn));
    }

    /// <summary>
    /// HTTP の窓口には開くべき手元のアプリがない。
    /// </summary>
    public Task OpenAppAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// 聞く前に使うアクセストークンを返す。
    /// 期限が近ければ入れ替える。入れ替えは一度にひとつだけ行う。
    /// 入れ替えを断られ、サインインし直しが要るときはサインインを外す。
    /// </summary>
    private async Task<string> FreshTokenAsync(CancellationToken ct)
    {
        // Waiting honours cancellation; the slot is released in the finally below on every path.
        await _refresh.WaitAsync(ct);
        try
        {
            var session = Load();
            if (session.RefreshToken is null || session.ClientId is null)
                throw new ProviderException(Id, ProviderErrorCode.CliNotLoggedIn);

            // With a two-minute margin, expiry at 10:05 checked at 10:02 leaves three minutes, so
            // the token is reused; checked at 10:03:30 it is refreshed. A missing access token
            // always forces a refresh.
            if (session.AccessToken is not null && session.ExpiresAt - _time.GetUtcNow() > RefreshMargin)
                return session.AccessToken;

            try
            {
                var fresh = await new PlanTokenClient(_http, _endpoints).RefreshAsync(session.ClientId, session.RefreshToken, ct);
                // A refresh reply may omit a new refresh or ID token, so the old ones are kept.
                Save(session with
                {
                    AccessToken = fresh.AccessToken,
                    RefreshToken = fresh.RefreshToken ?? session.RefreshToken,
                    IdToken = fresh.IdToken ?? session.IdToken,
                    ExpiresAt = _time.GetUtcNow().AddSeconds(fresh.ExpiresIn),
                });
                return fresh.AccessToken;
            }
            catch (PlanAuthException ex) when (ex.SignInAgain)
            {
                // Clears the tokens and sets SignInRequired before the caller sees NotSignedIn.
                SignOut();
                throw new ProviderException(Id, ProviderErrorCode.CliNotLoggedIn);
            }
        }
        finally { _refresh.Release(); }
    }

    /// <summary>
    /// 聞いて、返ってきた文を育てながら渡す。最後に使用量を添えた完成の形を渡す。
    /// </summary>
    public async IAsyncEnumerable<ReplyUpdate> AskAsync(AskRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        // Fetched before the status turns Busy, so a failed refresh never leaves the provider
        // Busy.
        var token = await FreshTokenAsync(ct);
        SetStatus(new ProviderStatus(ProviderState.Busy, null));
        try
        {
            var model = request.Options.Model ?? _def.DefaultModel
                ?? throw new ProviderException(Id, ProviderErrorCode.ModelNotFound);
            var text = new StringBuilder();
            UsageInfo? usage = null;
            var stream = new ResponsesClient(_http, _endpoints).StreamAsync(token, model, request.History, request.Prompt, ct);
            // The enumerator is driven by hand because C# forbids yield return inside a try that
            // has a catch, so only MoveNextAsync is wrapped.
            await using var deltas = stream.GetAsyncEnumerator(ct);
            while (true)
            {
                bool more;
                try
                {
                    more = await deltas.MoveNextAsync();
                }
                catch (ProviderException ex) when (ex.Code == ProviderErrorCode.InvalidKey)
                {
                    // 鍵が通らないのは、プランではサインインし直しが要るということ
                    throw new ProviderException(Id, ProviderErrorCode.CliNotLoggedIn, ex.Detail, ex.HttpStatus);
                }
                if (!more)
                    break;

                // Each update carries the whole text so far, not the piece: pieces "He" and "llo"
                // yield "He" then "Hello".
                if (deltas.Current.Text is { } piece)
                {
                    text.Append(piece);
                    yield return new ReplyUpdate(text.ToString(), false, Array.Empty<WorkStep>(), null, null);
                }
                // The last usage the stream reports wins; it stays null if none arrives.
                usage = deltas.Current.Usage ?? usage;
            }
            // The final update is marked complete and may have empty text or null usage.
            yield return new ReplyUpdate(text.ToString(), true, Array.Empty<WorkStep>(), usage, null);
        }
        finally
        {
            // Runs when the stream ends, throws, or the consumer stops early, so the status
            // returns to Ready even after an error.
            SetStatus(new ProviderStatus(ProviderState.Ready, null));
        }
    }

    // ── 持っているサインイン（鍵で包んで置く物） ──
    // 何も置かれていないか読めなければ、ここで新しく作って置く。
    private PlanSession Load()
    {
        var stored = _secrets.GetKey(Id);
        if (stored is not null)
        {
            try
            {
                // A stored JSON null deserializes to null and, like invalid JSON, falls through to
                // a new session, replacing any stored tokens.
                if (System.Text.Json.JsonSerializer.Deserialize<PlanSession>(stored) is { } read)
                    return read;
            }
            catch (System.Text.Json.JsonException) { }
        }
        // A new random HostId is made only when nothing readable is stored.
        var made = new PlanSession("urn:uuid:" + Guid.NewGuid());
        Save(made);
        return made;
    }

    /// <summary>
    /// The whole session is written as one JSON string, replacing the previous one.
    /// </summary>
    private void Save(PlanSession session) => _secrets.SetKey(Id, System.Text.Json.JsonSerializer.Serialize(session));

    private void SetStatus(ProviderStatus status)
    {
        _status = status;
        // Raised synchronously on the calling thread on every call, even when the status is
        // unchanged.
        StatusChanged?.Invoke(this, status);
    }
}
