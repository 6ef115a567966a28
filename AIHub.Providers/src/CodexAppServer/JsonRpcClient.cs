/*
 * JSON-RPC over the app-server's stdin/stdout, one JSON object per line (the "jsonrpc" header is
 * left out, as the app-server does). RequestAsync sends a request with a fresh id and waits for
 * the answer with that id. Lines with a method and no id are notifications, raised through
 * NotificationReceived; lines with a method and an id are server requests (approvals), answered
 * with what ServerRequestHandler returns, or a "method not found" error when it returns null. When
 * the server's output ends, every waiting request fails with IOException and Completed finishes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AIHub.Providers.CodexAppServer;

/// <summary>サーバーからの通知（id なし）。</summary>
public sealed record RpcNotification(string Method, JsonElement Params);

/// <summary>サーバーからの要求（id あり、応答を返す）。</summary>
public sealed record RpcServerRequest(JsonNode Id, string Method, JsonElement Params);

/// <summary>サーバーがエラーで応答した。</summary>
public sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

public sealed class JsonRpcClient(IAppServerConnection connection) : IDisposable
{
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _nextId;

    /// <summary>サーバー要求への応答を作る。null を返すと「未対応」のエラー応答になる。</summary>
    public Func<RpcServerRequest, CancellationToken, Task<JsonNode?>>? ServerRequestHandler { get; set; }

    public event Action<RpcNotification>? NotificationReceived;

    /// <summary>受信が終わった（サーバー終了・破棄）ときに完了する。</summary>
    public Task Completed => _completed.Task;

    public bool IsClosed => _completed.Task.IsCompleted;

    public string StderrTail => connection.StderrTail;

    /// <summary>受信ループを始める。</summary>
    public void Start() => _ = Task.Run(ReadLoopAsync);

    public async Task<JsonElement> RequestAsync(string method, JsonNode? @params, CancellationToken ct)
    {
        if (IsClosed) throw new IOException("app-server との接続が切れています。");
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        try
        {
            var message = new JsonObject { ["id"] = id, ["method"] = method };
            if (@params is not null) message["params"] = @params;
            await connection.WriteLineAsync(message.ToJsonString(), ct);
            return await tcs.Task.WaitAsync(ct);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    public Task NotifyAsync(string method, JsonNode? @params, CancellationToken ct)
    {
        var message = new JsonObject { ["method"] = method };
        if (@params is not null) message["params"] = @params;
        return connection.WriteLineAsync(message.ToJsonString(), ct);
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            await foreach (var line in connection.ReadLinesAsync(_stop.Token))
                Dispatch(line);
        }
        catch (Exception) { /* 切断・破棄。下で待ち手を落とす。 */ }
        finally
        {
            _completed.TrySetResult();
            foreach (var id in _pending.Keys)
                if (_pending.TryRemove(id, out var tcs))
                    tcs.TrySetException(new IOException("app-server が終了しました。"));
        }
    }

    private void Dispatch(string line)
    {
        if (string.IsNullOrWhiteSpace(line) || line.TrimStart()[0] != '{') return;
        JsonElement root;
        try { using var doc = JsonDocument.Parse(line); root = doc.RootElement.Clone(); }
        catch (JsonException) { return; }

        var hasId = root.TryGetProperty("id", out var idEl) && idEl.ValueKind is JsonValueKind.Number or JsonValueKind.String;
        var method = root.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        var p = root.TryGetProperty("params", out var pe) ? pe : default;

        if (method is null)
        {
            // 自分の要求への応答。
            if (!hasId || !(idEl.ValueKind == JsonValueKind.Number ? idEl.TryGetInt64(out var id) : long.TryParse(idEl.GetString(), out id))
                || !_pending.TryRemove(id, out var tcs)) return;
            if (root.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                tcs.TrySetException(new RpcException(
                    err.TryGetProperty("code", out var c) && c.TryGetInt32(out var code) ? code : -1,
                    err.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String ? msg.GetString()! : "error"));
            else
                tcs.TrySetResult(root.TryGetProperty("result", out var r) ? r : default);
        }
        else if (!hasId)
        {
            NotificationReceived?.Invoke(new RpcNotification(method, p));
        }
        else
        {
            // 承認は UI を待つことがあるので、受信ループを止めずに別に答える。
            _ = AnswerAsync(new RpcServerRequest(JsonNode.Parse(idEl.GetRawText())!, method, p));
        }
    }

    private async Task AnswerAsync(RpcServerRequest request)
    {
        var reply = new JsonObject { ["id"] = request.Id };
        try
        {
            var result = ServerRequestHandler is { } handler ? await handler(request, _stop.Token) : null;
            if (result is null)
                reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "unsupported: " + request.Method };
            else
                reply["result"] = result;
            await connection.WriteLineAsync(reply.ToJsonString(), _stop.Token);
        }
        catch (Exception) { /* 切断後の応答は捨てる */ }
    }

    public void Dispose()
    {
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        connection.Dispose();
    }
}
