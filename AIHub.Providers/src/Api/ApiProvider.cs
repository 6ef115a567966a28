/*
 * Turns an ask request into a chat API call and streams the reply back as growing snapshots.
 * AskAsync reads the key, builds a client through the injected factory and converts the history
 * into alternating user and assistant messages. It then enumerates the client's stream, wrapped by
 * StallGuard. Status moves to Writing for the call and back to Ready when enumeration ends or
 * fails, and each change is raised through StatusChanged. A failed attempt is repeated once, after
 * a delay from RetryPolicy, only when no text has arrived yet.
 */
using System.Runtime.CompilerServices;
using System.Text;
using AIHub.Core.Catalog;
using AIHub.Core.Models;
using AIHub.Core.Settings;
using AIHub.Providers.Http;

namespace AIHub.Providers.Api;

/// <summary>API キー型プロバイダ。</summary>
public sealed class ApiProvider : IAiProvider
{
    /// <summary>無応答での切断まで待つ時間。途中経過が来ている間は延長される。</summary>
    public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(60);

    private ProviderDefinition _def;
    private ISecretReader _secrets;
    private ChatApiClientFactory _factory;
    private readonly TimeProvider _time;
    private readonly TimeSpan _stall;
    private ProviderStatus _status;

    public ApiProvider(ProviderDefinition def, ISecretReader secrets, ChatApiClientFactory factory,
                       TimeProvider? time = null, TimeSpan? stallTimeout = null)
    {
        _def = def;
        _secrets = secrets;
        _factory = factory;
        _time = time ?? TimeProvider.System;
        _stall = stallTimeout ?? DefaultStallTimeout;

        // The provider starts as Unavailable until EnsureReadyAsync checks whether a key is
        // stored.
        _status = new ProviderStatus(ProviderState.Error, null);
    }

    public string Id => _def.Id;
    public string Name => _def.Name;
    public ProviderKind Kind => ProviderKind.Api;
    public ProviderStatus Status => _status;

    public event EventHandler<ProviderStatus>? StatusChanged;

    public Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct)
    {
        // Readiness depends only on a key being present; the key is not tried against the service
        // here.
        SetStatus(_secrets.GetKey(_def.Id) is null
            ? new ProviderStatus(ProviderState.NeedsSetup, "API キーが未設定です")
            : new ProviderStatus(ProviderState.Ready, null));
        return Task.FromResult(_status);
    }

    public Task OpenAppAsync(CancellationToken ct) => Task.CompletedTask;

    // ---- 変換 ---------------------------------------------------------

    private static IReadOnlyList<ApiMessage> BuildMessages(AskRequest request)
    {
        // Capacity is two messages per history turn plus the new prompt, so 3 earlier turns give 7
        // messages.
        var messages = new List<ApiMessage>(request.History.Count * 2 + 1);
        foreach (var turn in request.History)
        {
            messages.Add(new ApiMessage("user", turn.Prompt));
            messages.Add(new ApiMessage("assistant", turn.Reply));
        }
        messages.Add(new ApiMessage("user", request.Prompt));
        return messages;
    }

    /// <summary>
    /// Uses the real HTTP status when there is one, otherwise a representative code for
    /// RetryPolicy: RateLimited becomes 429, ProviderNotFound becomes 500 and any other code
    /// becomes 400.
    /// </summary>
    private static int StatusOf(ProviderException ex) =>
        ex.HttpStatus ?? ex.Code switch
        {
            ProviderErrorCode.RateLimited => 429,
            ProviderErrorCode.ServerError => 500,
            _ => 400,
        };

    private void SetStatus(ProviderStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    // ---- Ask ----------------------------------------------------------

    public async IAsyncEnumerable<ReplyUpdate> AskAsync(
        AskRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        var def = _def;
        var key = _secrets.GetKey(def.Id) ?? throw new ProviderException(def.Id, ProviderErrorCode.InvalidKey, "no key");
        var client = _factory(def, key);
        // A model in the request options wins over the provider default. With neither, the call
        // fails before any status change.
        var model = request.Options.Model ?? def.DefaultModel ?? throw new ProviderException(def.Id, ProviderErrorCode.ModelNotFound, "no model", null);
        var api = new ApiChatRequest(model, BuildMessages(request), def.MaxOutputTokens);

        // The outer finally restores Ready on success, on a thrown failure, and when the consumer
        // stops enumerating early.
        SetStatus(new ProviderStatus(ProviderState.Busy, null));
        try
        {
            for (var attempt = 1; ; attempt++)
            {
                var text = new StringBuilder();
                UsageInfo? usage = null;
                // These are fresh for each attempt, so a retry starts its text from empty.
                ProviderException? failure = null;

                var stream = StallGuard.WithIdleTimeout(client.StreamAsync(api, ct),
                                                        _stall, def.Id, ct, _time).GetAsyncEnumerator(ct);
                try
                {
                    while (true)
                    {
                        bool moved;
                        try
                        {
                            // MoveNextAsync sits in its own try because yield return is not
                            // allowed inside a try that has a catch. Only ProviderException is
                            // held for the retry decision; other exceptions propagate.
                            moved = await stream.MoveNextAsync();
                        }
                        catch (ProviderException ex)
                        {
                            failure = ex;
                            break;
                        }
                        if (!moved) break;

                        var delta = stream.Current;
                        // Usage can come on a delta with no text, so it is captured before empty
                        // deltas are skipped. The last non-null value wins.
                        if (delta.Usage is not null) usage = delta.Usage;
                        if (string.IsNullOrEmpty(delta.Text)) continue;
                        text.Append(delta.Text);
                        // Each update carries the whole text so far, not just the new piece:
                        // deltas "Hel" then "lo" yield "Hel" then "Hello".
                        yield return new ReplyUpdate(text.ToString(), false, Array.Empty<WorkStep>(), null, null);
                    }
                }
                finally
                {
                    await stream.DisposeAsync();
                }

                // 接続前の失敗は、本文が一度も出ていないときだけ静かに繰り返す
                if (failure is null)
                {
                    // The final update repeats the full text, flagged as complete, and carries the
                    // captured usage.
                    yield return new ReplyUpdate(text.ToString(), true, Array.Empty<WorkStep>(), usage, null);
                    yield break;
                }
                // A retry happens only on attempt 1 with no text shown. For example, a 429 there
                // asks RetryPolicy for a delay, while a failure after partial text, or on attempt
                // 2, is rethrown.
                var delay = (attempt == 1 && text.Length == 0) ? RetryPolicy.DelayFor(StatusOf(failure), null) : null;
                if (delay is null) throw failure;

                // The wait follows the injected TimeProvider and is cancelled by ct.
                await Task.Delay(delay.Value, _time, ct);
            }
        }
        finally
        {
            SetStatus(new ProviderStatus(ProviderState.Ready, null));
        }
    }
}
