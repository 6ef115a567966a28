/*
 * Receives the browser's return after sign-in by accepting raw TCP connections on the loopback
 * address and answering each with a minimal HTTP page. Start binds the socket, and RedirectUri is
 * fixed from the port actually bound. WaitAsync then runs a background accept loop that passes
 * each connection to HandleAsync. The first request on the callback path completes a shared
 * TaskCompletionSource with its query. Dispose stops the socket, which ends any pending accept.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AIHub.Providers.ChatGptPlan;

/// <summary>
/// サインイン後にブラウザを戻す先を受け取る使い捨ての窓口。
/// 127.0.0.1:1455/auth/callback にサインイン画面からのコードが来る。
/// 1455 が空いていれば固定ルートが使われる。ふさがっていたら別の番号を聞いて、そのルートを使う。
/// </summary>
public sealed class LoopbackListener : IDisposable
{
    public const int PreferredPort = 1455;
    private const string CallbackPath = "/auth/callback";
    private readonly TcpListener _listener;

    private LoopbackListener(TcpListener listener)
    {
        _listener = listener;
        // The port is read back from the bound endpoint, not from the argument, so after a
        // fallback this address names the port the system assigned.
        RedirectUri = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{CallbackPath}";
    }

    public string RedirectUri { get; }

    /// <summary>希望の番号がふさがっている端末があるので、その時はほかの番号で待つ。</summary>
    public static LoopbackListener Start(int preferredPort = PreferredPort)
    {
        try
        {
            var listener = new TcpListener(IPAddress.Loopback, preferredPort);
            listener.Start();
            return new LoopbackListener(listener);
        }
        catch (SocketException) when (preferredPort != 0)
        {
            // Port 0 lets the system pick any free port; because of the filter, a failure with
            // port 0 already requested is not retried and propagates.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return new LoopbackListener(listener);
        }
    }

    /// <summary>戻ってきたリクエストの query(?以降)を待つ。</summary>
    public async Task<string> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A timeout or caller cancellation cancels the awaited task, so the await throws. The
        // finally cancels even on success, which stops the accept loop and any handler still
        // reading.
        using var reg = cts.Token.Register(() => done.TrySetCanceled(cts.Token));
        _ = AcceptLoopAsync(done, cts.Token);
        try { return await done.Task; }
        finally { await cts.CancelAsync(); }
    }

    private async Task AcceptLoopAsync(TaskCompletionSource<string> done, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !done.Task.IsCompleted)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(ct); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            { break; }
            // This is not awaited, so several connections are served at once; the first matching
            // request wins and later TrySetResult calls do nothing.
            _ = HandleAsync(client, done, ct);
        }
    }

    private static readonly TimeSpan IdleConnectionTimeout = TimeSpan.FromSeconds(15);

    private static async Task HandleAsync(TcpClient client, TaskCompletionSource<string> done, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            // ラグのあるブラウザが繋いだまま読み出さない時も、待ち全体の期限を待たない。
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(IdleConnectionTimeout);
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);
            var requestLine = await reader.ReadLineAsync(idle.Token) ?? "";
            var parts = requestLine.Split(' ');
            // A request line such as "GET /auth/callback?code=abc&state=xyz HTTP/1.1" gives the
            // target "/auth/callback?code=abc&state=xyz". Any other path a browser asks for gets a
            // 404 and leaves the wait running.
            var target = parts.Length >= 2 ? parts[1] : "";
            var ok = target.StartsWith(CallbackPath, StringComparison.Ordinal);
            var body = ok
                ? "<!doctype html><meta charset=utf-8><title>AIHub</title><body style=\"font-family:sans-serif\"><p>サインインが終わりました。AIHub に戻ってください。</p>"
                : "<!doctype html><meta charset=utf-8><title>AIHub</title><p>Not found</p>";
            // Content-Length must be the UTF-8 byte count, not the character count, because the
            // success page contains non-ASCII text.
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(ok ? "200 OK" : "404 Not Found")}\r\n" +
                "Content-Type: text/html; charset=utf-8\r\n" +
                $"Content-Length: {bytes.Length}\r\n" +
                "Connection: close\r\n\r\n");
            await stream.WriteAsync(head, idle.Token);
            await stream.WriteAsync(bytes, idle.Token);
            await stream.FlushAsync(idle.Token);
            // The result is set only after the page is flushed, because completing it makes
            // WaitAsync cancel the token these writes use. For the example above the result is
            // "?code=abc&state=xyz", leading question mark included.
            if (ok)
            {
                var queryStart = target.IndexOf('?');
                done.TrySetResult(queryStart < 0 ? "" : target[queryStart..]);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or SocketException or ObjectDisposedException)
        { /* 接続が切れた・期限が来た時は黙って閉じる */ }
    }

    public void Dispose() => _listener.Stop();
}
