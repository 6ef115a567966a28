/*
 * Chooses the sandbox and approval policy for a run and sends the thread and turn requests.
 * AppServerRunMode maps a CodePermission, or question mode, to a sandbox level. It also supplies
 * the two wire forms of that level: a mode string for thread/start and a policy object for
 * turn/start. AppServerConversation opens or resumes a thread, then starts and interrupts turns on
 * it, reading back the nested ids.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AIHub.Core.Models;

namespace AIHub.Providers.CodexAppServer;

/// <summary>
/// 実行モードの指定。コード作業とそれ以外の問い合わせでサンドボックスを切り替えるために使う。
/// </summary>
public sealed record AppServerRunMode(AppServerSandbox Sandbox, string ApprovalPolicy)
{
    /// <summary>問い合わせ専用。読み取り専用で、ディレクトリを書き換えない。</summary>
    public static AppServerRunMode Question { get; } = new(AppServerSandbox.ReadOnly, "on-request");

    /// <summary>権限ごとの実行モード。</summary>
    public static AppServerRunMode ForWork(CodePermission permission) => permission switch
    {
        CodePermission.AcceptEdits => new(AppServerSandbox.WorkspaceWrite, "on-request"),
        CodePermission.BypassAll => new(AppServerSandbox.DangerFullAccess, "never"),
        _ => new(AppServerSandbox.ReadOnly, "untrusted"),
    };

    /// <summary>thread/start の sandbox に渡す値。</summary>
    public string SandboxMode => Sandbox switch
    {
        AppServerSandbox.WorkspaceWrite => "workspace-write",
        AppServerSandbox.DangerFullAccess => "danger-full-access",
        _ => "read-only",
    };

    /// <summary>turn/start に渡す policy。</summary>
    public JsonObject SandboxPolicy(string cwd) => Sandbox switch
    {
        AppServerSandbox.WorkspaceWrite => new JsonObject
        {
            ["type"] = "workspaceWrite",
            ["writableRoots"] = new JsonArray(cwd),
            ["networkAccess"] = false,
            ["excludeTmpdirEnvVar"] = false,
            ["excludeSlashTmp"] = false,
        },
        AppServerSandbox.DangerFullAccess => new JsonObject { ["type"] = "dangerFullAccess" },
        _ => new JsonObject { ["type"] = "readOnly", ["networkAccess"] = false },
    };
}

/// <summary>
/// 会話(スレッド)とターン(推論 1 回分)の開始・中断。
/// <para>
/// このクラスが通知を扱わないことについて: 呼び出した後でサーバーから飛んでくる
/// 通知は <see cref="AppServerNotificationMapper"/> で
/// <see cref="AppServerEvent"/> に直し、承認要求は <see cref="AppServerApprovals"/> に渡す。
/// ここは「リクエストを投げて返事を返す」ことだけを受け持つ。
/// </para>
/// </summary>
public sealed class AppServerConversation
{
    private readonly JsonRpcClient _rpc;

    public AppServerConversation(JsonRpcClient rpc) => _rpc = rpc;

    /// <summary>
    /// スレッドを開く。resumeThreadId が指定されていれば、そのスレッドを再開する
    /// (モデル・サンドボックスの指定は送らない)。
    /// 成功すれば thread.id を返す。
    /// </summary>
    public async Task<string> OpenThreadAsync(string cwd, string? model, AppServerRunMode mode,
        string? resumeThreadId, CancellationToken ct)
    {
        JsonElement result;

        // An empty id is treated like null and starts a new thread. Resume sends threadId alone,
        // so cwd, model and mode are not applied.
        if (!string.IsNullOrEmpty(resumeThreadId))
        {
            result = await _rpc.RequestAsync("thread/resume",
                new JsonObject { ["threadId"] = resumeThreadId }, ct);
        }
        else
        {
            var p = new JsonObject
            {
                ["cwd"] = cwd,
                ["approvalPolicy"] = mode.ApprovalPolicy,
                ["sandbox"] = mode.SandboxMode,
            };
            if (!string.IsNullOrEmpty(model))
                p["model"] = model;

            result = await _rpc.RequestAsync("thread/start", p, ct);
        }

        // A thread id is required, so a missing one throws RpcException with code -1 here, whereas
        // StartTurnAsync tolerates a missing turn id.
        return NestedId(result, "thread")
            ?? throw new RpcException(-1, "thread の ID が返りませんでした。");
    }

    /// <summary>ターンを始める。返すのはターン ID で、進行状況は通知として流れてくる。</summary>
    public async Task<string> StartTurnAsync(string threadId, string prompt, string cwd,
        string? model, AppServerRunMode mode, CancellationToken ct)
    {
        var p = new JsonObject
        {
            ["threadId"] = threadId,
            ["input"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt }),
            ["cwd"] = cwd,
            ["approvalPolicy"] = mode.ApprovalPolicy,
            ["sandboxPolicy"] = mode.SandboxPolicy(cwd),
        };
        if (!string.IsNullOrEmpty(model))
            p["model"] = model;

        var result = await _rpc.RequestAsync("turn/start", p, ct);
        // Returns an empty string instead of throwing when the result carries no turn id.
        return NestedId(result, "turn") ?? "";
    }

    /// <summary>実行中のターンを中断する。</summary>
    public Task InterruptAsync(string threadId, string turnId, CancellationToken ct)
        => _rpc.RequestAsync("turn/interrupt",
            new JsonObject { ["threadId"] = threadId, ["turnId"] = turnId }, ct);

    /// <summary>
    /// Reads result[name].id. For {"thread":{"id":"t1"}} with name "thread" this gives "t1"; any
    /// missing level or non-string id gives null.
    /// </summary>
    private static string? NestedId(JsonElement result, string name)
        => result.ValueKind == JsonValueKind.Object
           && result.TryGetProperty(name, out var o)
           && o.ValueKind == JsonValueKind.Object
           && o.TryGetProperty("id", out var id)
           && id.ValueKind == JsonValueKind.String
            ? id.GetString()
            : null;
}
