/*
 * Answers the approval requests the app-server sends, deciding for each thread whether to ask the
 * UI callback or refuse. Track registers a Scope for a thread before a turn runs. HandleAsync
 * routes each request by method name. Command and file-change requests go through DecideAsync,
 * which finds that Scope, calls the callback with a token tied to the Scope's lifetime, and wraps
 * the answer as a decision object. Disposing the Scope untracks the thread and cancels any prompt
 * still waiting, which then resolves to decline.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIHub.Providers.CodexAppServer;

/// <summary>
/// app-server から投げられる <b>サーバー→クライアントの承認要求</b> への応答を一箇所に集める。
/// <para>
/// プロトコル上、承認はサーバー側がクライアントへ <b>依頼してくる</b> もので、こちらから能動的に送る
/// メッセージではない。ツールが危険なことをしようとすると、サーバーが承認要求を
/// こちらへ投げてくるので、ここで決定を返す。
/// </para>
/// <para>
/// 状態を 1 箇所に集める理由: 承認の判定は (どのスレッドか × 問い合わせモードか × UI のコールバック)
/// の組み合わせで決まり、それがプロトコルのメッセージ読み取りロジックと混ざると、判定の変更のたびに
/// プロトコル側まで編集することになる。ここはプロトコルの所作を知らず、決定の方針だけを持つ。
/// </para>
/// </summary>
public sealed class AppServerApprovals
{
    /// <summary>
    /// When this is null, every command and file-change request is declined without asking anyone.
    /// </summary>
    private readonly ApprovalCallback? _callback;

    // スレッドごとの追跡状態。キーは threadId。イベントスレッドから引くので同期コレクションを使う。
    private readonly ConcurrentDictionary<string, Scope> _threads = new();

    public AppServerApprovals(ApprovalCallback? callback) => _callback = callback;

    /// <summary>
    /// このターン用の追跡状態を作る。破棄で追跡から外し、その取り消しトークンを打ち切る。
    /// </summary>
    /// <param name="questionMode">問い合わせモード中なら true。判定は常に拒否にする。</param>
    public IDisposable Track(string threadId, bool questionMode)
    {
        var scope = new Scope(this, threadId, questionMode);
        _threads[threadId] = scope;
        return scope;
    }

    /// <summary>
    /// サーバーからの承認要求への応答を返す。null を返したとき呼び出し側が「未対応」の応答にする。
    /// </summary>
    public async Task<JsonNode?> HandleAsync(RpcServerRequest request, CancellationToken ct)
    {
        switch (request.Method)
        {
            case "item/commandExecution/requestApproval":
                return Decision(await DecideAsync(ApprovalKind.Command, request, ct));

            case "item/fileChange/requestApproval":
                return Decision(await DecideAsync(ApprovalKind.FileChange, request, ct));

            case "item/permissions/requestApproval":
                // 権限の拡張要求は「何も許可しない」を返し、既定の sandbox の範囲内に収める。
                return new JsonObject
                {
                    ["permissions"] = new JsonObject(),
                    ["scope"] = "turn",
                };

            case "mcpServer/elicitation/request":
                // フォームの入力は求めない。AIHub の UI にこの種の問い合わせ口がない。
                return new JsonObject { ["action"] = "decline" };

            case "execCommandApproval": // legacy
            case "applyPatchApproval":  // legacy
                return new JsonObject { ["decision"] = "denied" };

            default:
                return null; // 未対応のサーバー要求 → 呼び出し側がエラー応答を返す
        }
    }

    // 追跡外のスレッド・問い合わせモード・コールバックなしのときは、ユーザーに聞かずに拒否する。
    private async Task<ApprovalDecision> DecideAsync(ApprovalKind kind, RpcServerRequest request, CancellationToken ct)
    {
        var p = request.Params;
        var threadId = Str(p, "threadId");

        // Four cases decline without calling the UI: a missing or non-string threadId, an
        // untracked or already disposed thread, question mode, or no callback.
        if (threadId is null || !_threads.TryGetValue(threadId, out var scope)
            || scope.QuestionMode || _callback is null)
        {
            return ApprovalDecision.Decline;
        }

        // itemId falls back to an empty string, while the other fields stay null when they are
        // absent or not strings.
        var approval = new ApprovalRequest(kind, threadId, Str(p, "itemId") ?? "",
            Str(p, "reason"), Str(p, "command"), Str(p, "cwd"), Str(p, "grantRoot"));

        try
        {
            // The linked token fires when either the caller cancels or the Scope is disposed, so
            // ending the turn stops a pending prompt. The resulting OperationCanceledException
            // lands in the catch below and becomes Decline.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, scope.Token);
            return await _callback(approval, linked.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // UI 側のコールバックが失敗したら拒否する。例外をそのまま返すとターン全体が落ちるため、
            // 判定の失敗はここに閉じ込める。
            return ApprovalDecision.Decline;
        }
    }

    /// <summary>
    /// Any value other than the three named ones, including Decline, is sent as "decline".
    /// </summary>
    private static JsonObject Decision(ApprovalDecision decision) => new()
    {
        ["decision"] = decision switch
        {
            ApprovalDecision.Accept => "accept",
            ApprovalDecision.AcceptForSession => "acceptForSession",
            ApprovalDecision.Cancel => "cancel",
            _ => "decline",
        },
    };

    /// <summary>
    /// Yields null unless obj is a JSON object holding name as a string, so params of any other
    /// JSON kind simply give null.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object
           && obj.TryGetProperty(name, out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    // ───────────────────── 追跡状態の単位 ─────────────────────

    private sealed class Scope : IDisposable
    {
        private readonly AppServerApprovals _owner;
        private readonly string _threadId;
        private readonly CancellationTokenSource _cts = new();

        public Scope(AppServerApprovals owner, string threadId, bool questionMode)
        {
            _owner = owner;
            _threadId = threadId;
            QuestionMode = questionMode;
        }

        public bool QuestionMode { get; }
        public CancellationToken Token => _cts.Token;

        public void Dispose()
        {
            // Removes the entry only while it still maps to this Scope, so disposing an older
            // Scope cannot untrack a newer one that Track stored for the same thread.
            _owner._threads.TryRemove(new KeyValuePair<string, Scope>(_threadId, this));
            // Cancelling before Dispose wakes any callback still waiting on the linked token.
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
