/*
 * Fans one message out to several AI providers and tracks each reply while it runs. SendAsync
 * checks the input and resolves each distinct provider. It refuses providers already replying in
 * the same chat, then stores the chat, the turn and one reply per provider before starting a
 * background task for each. Each task runs RunAsync, which reads the provider's update stream,
 * announces new steps and throttled text, and ends the reply as done, stopped or failed. The
 * _inflight map, keyed by chat and provider, is shared by SendAsync, Stop, WhenIdleAsync and
 * IsBusy, and each task removes its own entry when it ends.
 */
using System.Collections.Concurrent;
using AIHub.Core.Models;
using AIHub.Core.Notices;

namespace AIHub.Core.Chats;

/// <summary>送信 1 件ごとのファンアウトと、返答の進行管理。</summary>
public sealed class ChatService
{
    private ChatStore _store;
    private IProviderRegistry _providers;
    private IHubEvents _events;
    private TimeProvider _time;
    public const int TitleLength = 20;
    public static readonly TimeSpan DeltaInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Holds one entry per chat and provider with a reply still running. SendAsync uses the key to
    /// refuse a second send, and Stop uses it to find the replies to cancel.
    /// </summary>
    private readonly ConcurrentDictionary<(string ChatId, string ProviderId), (CancellationTokenSource Cts, Task Task)> _inflight = new();
    /// <summary>Held from the busy check until the entries are added, so two sends cannot both pass it.</summary>
    private readonly Lock _gate = new();

    public ChatService(ChatStore store, IProviderRegistry providers, IHubEvents events, TimeProvider time)
    {
        this._store = store;
        this._providers = providers;
        this._events = events;
        this._time = time;
    }

    /// <summary>進行中の返答があるか。</summary>
    public bool IsBusy => !this._inflight.IsEmpty;

    /// <summary>送信する。返り値はチャット ID、ターン ID と返答 ID。</summary>
    public Task<SendResult> SendAsync(string? chatId, string text, IReadOnlyList<SendTarget> targets, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new HubException("badArgs", "本文が空です。");
        }
        if (targets.Count == 0)
        {
            throw new HubException("badArgs", "送り先がありません。");
        }

        var resolved = new List<(SendTarget Target, IAiProvider Provider)>();

        // Only the first target for each ProviderId is kept, so a chat turn gets at most one reply
        // per provider.
        foreach (var send in targets.DistinctBy(t => t.ProviderId))
        {
            // An unknown provider throws here, before anything is written to the store.
            var provider = this._providers.Get(send.ProviderId)
                ?? throw new HubException("badArgs", $"{send.ProviderId} は使えません。");
            resolved.Add((send, provider));
        }

        using var gate = this._gate.EnterScope();
        // A new chat has no running replies, so the busy check only applies to an existing chatId.
        if (chatId is not null)
        {
            var busy = resolved.FirstOrDefault(r => this._inflight.ContainsKey((chatId, r.Provider.Id)));
            if (busy.Provider is not null)
            {
                throw new HubException("busy", $"{busy.Provider.Name} は返答中です。終わってから送ってください。");
            }
        }

        chatId ??= this._store.CreateChat(TitleOf(text));
        var turnId = this._store.AddTurn(chatId, text, resolved.Select(r => r.Provider.Id).ToList());
        var map = new Dictionary<string, string>();

        foreach (var (target, provider) in resolved)
        {
            var history = this._store.GetHistory(chatId, provider.Id);
            var state = this._store.GetProviderState(chatId, provider.Id);
            var replyId = this._store.AddReply(turnId, provider.Id, target.Model);
            map[provider.Id] = replyId;

            // The session id comes from the stored provider state, or is null when none exists for
            // this chat and provider.
            var request = new AskRequest(chatId, history, text, new AskOptions(
                target.Model, target.WorkingDirectory, target.Permission,
                ResumeSessionId: state?.SessionId));

            this._events.Publish(HubEventNames.ReplyStarted, new ReplyStarted(chatId, turnId, replyId, provider.Id, target.Model));

            var cts = new CancellationTokenSource();
            var key = (chatId, provider.Id);
            // The task waits on this gate until its entry is in _inflight. Without it, a fast
            // reply could reach TryRemove in RunAsync before the entry is added, leaving a stale
            // entry that keeps IsBusy true. RunContinuationsAsynchronously keeps SetResult from
            // running the reply on this thread.
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var task = Task.Run(async () => { await started.Task; await this.RunAsync(key, provider, target, request, replyId, cts.Token); });
            this._inflight[key] = (cts, task);
            started.SetResult();
        }

        this.PublishChat(chatId);
        // Returns right away while the replies keep running in the background.
        return Task.FromResult(new SendResult(chatId, turnId, map));
    }

    /// <summary>進行中の返答を止める。</summary>
    public void Stop(string chatId, string? providerId = null)
    {
        foreach (var (key, value) in this._inflight)
        {
            if (key.ChatId != chatId)
            {
                continue;
            }
            if (providerId is null || key.ProviderId == providerId)
            {
                // Cancel only signals the token. The entry is removed and disposed by the reply's
                // own finally block, so a reply that has just ended may already be disposed.
                try { value.Cts.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
    }

    /// <summary>返答がすべて落ち着くまで待つ。</summary>
    public async Task WhenIdleAsync()
    {
        // Loops because sends made during the wait can add new entries, so it checks again until
        // the map is empty.
        while (!this._inflight.IsEmpty)
        {
            await Task.WhenAll(this._inflight.Values.Select(v => v.Task));
        }
    }

    /// <summary>本文の先頭から 20 字を取ったタイトル。</summary>
    public static string TitleOf(string text)
    {
        // A null separator splits on whitespace, so runs of spaces and newlines collapse to one
        // space. For example, "  Hi\n  there " becomes "Hi there" (8 chars, kept whole), while a
        // 30-char line becomes its first 20 chars plus "…".
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= TitleLength ? line : line[..TitleLength] + "…";
    }

    /// <summary>1 返答分の進行とそのイベント発行。</summary>
    private async Task RunAsync((string ChatId, string ProviderId) key, IAiProvider provider, SendTarget target,
        AskRequest request, string replyId, CancellationToken ct)
    {
        var startedAt = this._time.GetTimestamp();
        var throttle = new DeltaThrottle(this._time, DeltaInterval);
        var text = "";
        IReadOnlyList<WorkStep> steps = [];
        var publishedSteps = 0;
        UsageInfo? usage = null;
        string? sessionId = null;

        try
        {
            await foreach (var update in provider.AskAsync(request, ct))
            {
                // Text and steps are replaced whole by each update. publishedSteps counts the
                // steps already announced, so going from 2 steps to 5 publishes only indexes 2, 3
                // and 4.
                text = update.Text;
                steps = update.Steps;
                // Keeps the last non-null session id seen.
                sessionId = update.SessionId ?? sessionId;
                while (publishedSteps < steps.Count)
                {
                    this._events.Publish(HubEventNames.ReplyStep, new ReplyStep(replyId, steps[publishedSteps]));
                    publishedSteps++;
                }

                // A Done update records usage and ends the loop without a delta. The final text
                // goes out in reply.done instead.
                if (update.Done)
                {
                    usage = update.Usage;
                    break;
                }
                // A skipped delta loses nothing, because the next delta or reply.done carries the
                // full text so far.
                if (throttle.ShouldEmit())
                {
                    this._events.Publish(HubEventNames.ReplyDelta, new ReplyDelta(replyId, text));
                }
            }

            // A stream that ends without a Done update is still stored as Done, with null usage.
            var elapsed = this.Elapsed(startedAt);
            this._store.CompleteReply(replyId, text, steps, usage, ReplyStatus.Done, elapsed);
            // Provider state is saved only when the provider reported a session id.
            if (sessionId is not null)
            {
                this._store.UpsertProviderState(new ChatProviderState(key.ChatId, provider.Id, target.Model, sessionId, target.WorkingDirectory, target.Permission));
            }
            this._events.Publish(HubEventNames.ReplyDone, new ReplyDone(replyId, text, usage, elapsed, "done"));
        }
        catch (OperationCanceledException)
        {
            // A stopped reply keeps the partial text and steps received so far.
            var elapsed = this.Elapsed(startedAt);
            this._store.CompleteReply(replyId, text, steps, usage, ReplyStatus.Stopped, elapsed);
            this._events.Publish(HubEventNames.ReplyDone, new ReplyDone(replyId, text, usage, elapsed, "stopped"));
        }
        catch (ProviderException ex)
        {
            this.Fail(replyId, text, steps, startedAt, NoticeCatalog.ForError(ex.Code, provider.Id, provider.Name));
        }
        catch (Exception)
        {
            // Any other exception is reported with the Unknown error code.
            this.Fail(replyId, text, steps, startedAt, NoticeCatalog.ForError(ProviderErrorCode.Unknown, provider.Id, provider.Name));
        }
        finally
        {
            // Runs after every outcome, freeing the slot so the provider can be sent to again in
            // this chat.
            if (this._inflight.TryRemove(key, out var entry))
            {
                entry.Cts.Dispose();
            }
            this.PublishChat(key.ChatId);
        }
    }

    private void Fail(string replyId, string text, IReadOnlyList<WorkStep> steps, long startedAt, Notice notice)
    {
        // A failed reply stores no usage.
        this._store.CompleteReply(replyId, text, steps, null, ReplyStatus.Failed, this.Elapsed(startedAt));
        this._events.Publish(HubEventNames.ReplyError, new ReplyError(replyId, notice));
    }

    private void PublishChat(string chatId)
    {
        // Publishes only when the store returns a summary for the chat.
        if (this._store.GetSummary(chatId) is { } summary)
        {
            this._events.Publish(HubEventNames.ChatUpdated, summary);
        }
    }

    /// <summary>
    /// Fractional milliseconds are dropped by the cast.
    /// </summary>
    private long Elapsed(long startedAt) => (long)this._time.GetElapsedTime(startedAt).TotalMilliseconds;
}
