/*
 * Starts the app-server process, performs the initialize handshake and hands out one JSON-RPC
 * client shared by the auth, conversation and approval parts. StartAsync wires approvals in as the
 * server-request handler and starts the client. It sends initialize and then the initialized
 * notification, and only after that builds the session. Dispose closes that shared client.
 */
using System.Text.Json.Nodes;

namespace AIHub.Providers.CodexAppServer;

/// <summary>
/// 生きている app-server プロセスへの接続。会話・認証・承認の操作を 1 つに束ねる。
/// </summary>
public sealed class AppServerSession : IDisposable
{
    private AppServerSession(JsonRpcClient rpc, AppServerAuth auth,
        AppServerConversation conversation, AppServerApprovals approvals)
    {
        Rpc = rpc;
        Auth = auth;
        Conversation = conversation;
        Approvals = approvals;
    }

    public JsonRpcClient Rpc { get; }
    public AppServerAuth Auth { get; }
    public AppServerConversation Conversation { get; }
    public AppServerApprovals Approvals { get; }

    public bool IsAlive => !Rpc.IsClosed;

    /// <summary>起動して初期化する。失敗したら接続を閉じて例外を伝える。</summary>
    public static async Task<AppServerSession> StartAsync(IAppServerLauncher launcher, string exePath,
        string? workingDirectory, string clientVersion, Action<string>? openUrl,
        ApprovalCallback? approvalCallback, CancellationToken ct)
    {
        var connection = launcher.Start(exePath, ["app-server"], workingDirectory);

        var rpc = new JsonRpcClient(connection);
        var approvals = new AppServerApprovals(approvalCallback);
        // The handler is assigned before Start is called, so approvals are in place before the
        // handshake begins.
        rpc.ServerRequestHandler = approvals.HandleAsync;

        rpc.Start();
        try
        {
            // このクライアント自身の識別だけを渡す。
            await rpc.RequestAsync("initialize", new JsonObject
            {
                ["clientInfo"] = new JsonObject { ["name"] = "aihub", ["title"] = "AIHub", ["version"] = clientVersion },
            }, ct);
            await rpc.NotifyAsync("initialized", new JsonObject(), ct);
        }
        catch
        {
            // On any failure the client is disposed before rethrowing, so the caller gets the
            // exception and no session.
            rpc.Dispose();
            throw;
        }

        return new AppServerSession(rpc, new AppServerAuth(rpc, openUrl), new AppServerConversation(rpc), approvals);
    }

    public void Dispose() => Rpc.Dispose();
}
