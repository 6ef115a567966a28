/*
 * Turns server notifications into a live stream of reply updates for one thread. Each notification
 * from the RPC client is mapped to zero or more events and written to an unbounded channel, so the
 * receive side never waits on the reader. UpdatesAsync is the single consumer: it folds events
 * into per-item text, work steps, usage, error and end state, and yields a snapshot only when text
 * or steps change. The stream stops once the turn has ended or the client has completed.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using AIHub.Core.Models;

namespace AIHub.Providers.CodexAppServer;

/// <summary>
/// app-server の通知を、<see cref="ReplyUpdate"/> の列に変換する。
/// 受信と変換はバックグラウンドで行い、利用側は <see cref="UpdatesAsync"/> を
/// 非同期ストリームとして引くだけにして、受信ループを止めない。
/// </summary>
public sealed class AppServerTurnStream : IDisposable
{
    private readonly JsonRpcClient _rpc;
    private readonly string _threadId;
    private readonly string _workDir;
    /// <summary>
    /// Unbounded, so TryWrite from the notification handler does not fail while the channel is
    /// open; once completed, later writes return false and are dropped.
    /// </summary>
    private readonly Channel<AppServerEvent> _events =
        Channel.CreateUnbounded<AppServerEvent>();

    private readonly StringBuilder _text = new();
    private readonly List<string> _itemOrder = [];
    /// <summary>
    /// Current text per item ID; _itemOrder keeps the order in which each ID first produced text.
    /// </summary>
    private readonly Dictionary<string, string> _itemText = new();
    private readonly List<WorkStep> _steps = [];

    public AppServerTurnStream(JsonRpcClient rpc, string threadId, string workingDirectory)
    {
        _rpc = rpc;
        _threadId = threadId;
        _workDir = workingDirectory;

        _rpc.NotificationReceived += OnNotification;
        // Runs however the client task finishes, so ReadAllAsync ends instead of waiting forever
        // when the server stops before sending a turn-end event.
        _rpc.Completed.ContinueWith(_ => _events.Writer.TryComplete(), TaskScheduler.Default);
    }

    /// <summary>ターンが終わるまでの最後の状態を返す。</summary>
    public TurnEnded? Ended { get; private set; }

    /// <summary>ターンが失敗等で終わったとき、ユーザーにそのまま見せる文言。</summary>
    public string? LastError { get; private set; }

    /// <summary>失敗の種類（<see cref="AppServerErrorMapper"/> が見る kind）。</summary>
    public string? LastErrorKind { get; private set; }

    public UsageInfo? Usage { get; private set; }

    /// <summary>いま表示すべき、これまでに確定したテキストの全文。</summary>
    public string Text => _text.ToString();

    public IReadOnlyList<WorkStep> Steps => _steps;

    public void Dispose()
    {
        // Only unsubscribes; the channel is left as it is.
        _rpc.NotificationReceived -= OnNotification;
    }

    private void OnNotification(RpcNotification n)
    {
        foreach (var ev in AppServerNotificationMapper.Map(n, _threadId, _workDir))
        {
            _events.Writer.TryWrite(ev);
        }
    }

    /// <summary>テキストが出始めた項目を、表示順に記録する。</summary>
    private void Remember(string itemId)
    {
        // TryAdd returns false for a known ID, so each item is listed only once, at its first
        // appearance.
        if (_itemText.TryAdd(itemId, ""))
        {
            _itemOrder.Add(itemId);
        }
    }

    /// <summary>項目IDごとの現在テキストを、表示順に並べ直す。</summary>
    private void RebuildText()
    {
        _text.Clear();
        foreach (var id in _itemOrder)
        {
            // Empty items are skipped, so the separator goes only between non-empty ones: "Hi",
            // "", "Bye" gives "Hi\n\nBye".
            if (_itemText[id].Length == 0) continue;
            if (_text.Length > 0) _text.Append("\n\n");
            _text.Append(_itemText[id]);
        }
    }

    public async IAsyncEnumerable<ReplyUpdate> UpdatesAsync(
        string sessionId,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var ev in _events.Reader.ReadAllAsync(ct))
        {
            var changed = false;

            switch (ev)
            {
                case AgentTextDelta d:
                    Remember(d.ItemId);
                    // Deltas are appended to whatever the item already holds.
                    _itemText[d.ItemId] += d.Delta;
                    changed = true;
                    break;

                case AgentTextFinal f:
                    Remember(f.ItemId);
                    _itemText[f.ItemId] = f.Text; // 完成版は差分の積み上げより正確
                    changed = true;
                    break;

                case StepEvent s:
                    _steps.Add(s.Step);
                    changed = true;
                    break;

                // Usage, errors and the turn end yield nothing; the caller reads the properties
                // after the stream ends.
                case UsageEvent u:
                    Usage = u.Usage;
                    break;

                // An error with WillRetry set matches no case and leaves the state unchanged.
                case ErrorEvent e when !e.WillRetry:
                    // 再試行されるエラーは無視し、終わるものだけ記録する。
                    LastError = e.Message;
                    LastErrorKind = e.Kind;
                    break;

                case TurnEnded t:
                    Ended = t;
                    break;
            }

            if (changed)
            {
                RebuildText();
                // The step list is copied, so steps added later do not change an update already
                // yielded.
                yield return new ReplyUpdate(Text, false, Steps: _steps.ToList(), Usage: null, SessionId: sessionId);
            }

            // Events still queued after the turn end are not read.
            if (Ended is not null) yield break;
        }
    }
}
