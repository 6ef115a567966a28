/*
 * Drives a locally installed coding agent's app server through one shared session, started on
 * demand and reused while it stays alive. Readiness checks, login, logout and asks all obtain that
 * session through GetSessionAsync, and their RPC and pipe failures are turned into
 * ProviderException by Rpc. An ask picks a folder and run mode, and BeginAsync checks sign-in,
 * opens a thread, subscribes a stream and starts a turn. AskAsync then yields streamed updates and
 * a final one. Status lives in one field and changes only through SetStatus, which raises
 * StatusChanged; an ask sets Busy first and Ready in its finally.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using AIHub.Core.Models;
using AIHub.Providers.Setup;

namespace AIHub.Providers.CodexAppServer;

public sealed class CodexAppProvider : IAiProvider, IDisposable
{
    public const string ProviderId = "codex-app";

    // App Server 起動のタイムアウト（呼び出し側の取消も効く）
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    private readonly CliLocator _locator;
    private readonly IAppServerLauncher _launcher;
    private readonly Action<string>? _openUrl;
    private readonly ApprovalCallback? _approvalCallback;
    private readonly string _clientVersion;
    /// <summary>
    /// Serializes only the check-and-start of the session, so concurrent callers cannot launch two
    /// server processes; it is released before any RPC call is made.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock = new(1, 1);
    /// <summary>
    /// Absolute root for per-chat question folders and for the session's folder. A relative
    /// argument is resolved against the current directory once, at construction.
    /// </summary>
    private readonly string _askRoot;
    /// <summary>
    /// Replaced by GetSessionAsync when it is no longer alive, and disposed by Dispose.
    /// </summary>
    private AppServerSession? _session;

    /// <param name="launcher">App Server プロセスの起動方法（テストでは差し替え可能）。</param>
    public CodexAppProvider(CliLocator locator, IAppServerLauncher launcher,
                            Action<string>? openUrl = null,
                            ApprovalCallback? approvalCallback = null,
                            string? askFolderRoot = null,
                            string clientVersion = "0.1.0")
    {
        _locator = locator;
        _launcher = launcher;
        _openUrl = openUrl;
        _approvalCallback = approvalCallback;
        _clientVersion = clientVersion;
        _askRoot = Path.GetFullPath(askFolderRoot
            ?? Path.Combine(Path.GetTempPath(), "AIHub", "ask"));
    }

    public string Id => _locator.Definition.Id;
    public string Name => _locator.Definition.Name;
    public ProviderKind Kind => ProviderKind.Cli;
    public ProviderStatus Status => _status;
    public event EventHandler<ProviderStatus>? StatusChanged;

    /// <summary>
    /// Stays NotInstalled until a readiness check or an ask sets a new status.
    /// </summary>
    private ProviderStatus _status = new(ProviderState.NeedsSetup);

    /// <summary>
    /// Starting the session doubles as the install check. A missing CLI is reported as SignedOut
    /// with the NotInstalled code, and any other ProviderException is reported as Unavailable.
    /// Other exceptions, such as the caller's cancellation, propagate.
    /// </summary>
    public async Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct)
    {
        try
        {
            var session = await GetSessionAsync(ct);
            var account = await Rpc(() => session.Auth.ReadAsync(ct));
            if (account.NeedsLogin)
                SetStatus(new ProviderStatus(ProviderState.NeedsSetup, "ログインしていません",
                                             ProviderErrorCode.CliNotLoggedIn));
            else
            {
                // The CLI is located again only to show its version; if it is not found, the Ready
                // status has a null detail.
                var cli = await _locator.LocateAsync(ct);
                SetStatus(new ProviderStatus(ProviderState.Ready, cli?.Version));
            }
        }
        catch (ProviderException ex) when (ex.Code == ProviderErrorCode.CliNotFound)
        {
            SetStatus(new ProviderStatus(ProviderState.NeedsSetup, "見つかりません",
                                         ProviderErrorCode.CliNotFound));
        }
        catch (ProviderException ex)
        {
            SetStatus(new ProviderStatus(ProviderState.Error, ex.Detail, ex.Code));
        }
        return _status;
    }

    public async Task<LoginOutcome> LoginAsync(CancellationToken ct)
    {
        var session = await GetSessionAsync(ct);
        var outcome = await Rpc(() => session.Auth.LoginWithChatGptAsync(ct));
        // Status is re-read after login so that StatusChanged reflects the new account state. The
        // login outcome is returned whatever that check finds.
        await EnsureReadyAsync(ct);
        return outcome;
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        var session = await GetSessionAsync(ct);
        // Returns a dummy 0 because Rpc only accepts calls that produce a value.
        await Rpc(async () => { await session.Auth.LogoutAsync(ct); return 0; });
        await EnsureReadyAsync(ct);
    }

    public Task OpenAppAsync(CancellationToken ct)
    {
        // Does nothing when there is no install URL or no opener.
        if (_locator.Definition.InstallUrl is { } url)
            _openUrl?.Invoke(url);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The lock is disposed too, so the provider must not be used after this; a later WaitAsync
    /// would throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
        _sessionLock.Dispose();
    }

    /// <summary>
    /// 作業フォルダ（未指定ならチャットごとの問いフォルダ）で App Server に指示を送り、
    /// 応答の途中経過と最終結果を流す。
    /// </summary>
    public async IAsyncEnumerable<ReplyUpdate> AskAsync(
        AskRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var options = request.Options;
        // 作業フォルダ未指定は、チャットごとのフォルダで聞く安全な問いモード。選んだら専用モードに
        var workDir = options.WorkingDirectory;
        // For example, null, an empty string or only spaces all select question mode.
        var questionMode = string.IsNullOrWhiteSpace(workDir);
        string dir;
        AppServerRunMode mode;
        if (questionMode)
        {
            dir = AskFolder(request.ChatId);
            mode = AppServerRunMode.Question;
        }
        else
        {
            dir = workDir!;
            // Checked before any session is started or status changes, so a bad folder fails
            // without side effects.
            if (!Directory.Exists(dir))
                throw new ProviderException(Id, ProviderErrorCode.WorkingDirMissing, dir);
            mode = AppServerRunMode.ForWork(options.Permission);
        }

        // If the start fails, the exception leaves before Busy is set, so status is unchanged.
        var session = await GetSessionAsync(ct);
        SetStatus(new ProviderStatus(ProviderState.Busy));
        // This call sits outside the try below, so BeginAsync restores status itself on failure.
        var turn = await BeginAsync(session, request, dir, mode, questionMode, ct);
        // Set only once the server has reported the end of the turn. It stays false when the
        // consumer stops early, the token is cancelled or the stream throws, and the finally uses
        // it to decide whether to interrupt.
        var normalEnd = false;
        try
        {
            await foreach (var payload in turn.Stream.UpdatesAsync(turn.ThreadId, ct))
            {
                yield return payload;
            }

            // The updates can finish without any end notice when the server exits mid-turn. The
            // last 200 characters of its error output are then kept in the message.
            var ended = turn.Stream.Ended
                        ?? throw new ProviderException(Id, ProviderErrorCode.ServerError,
                            "App Server が途中で終了しました: " + Trim(session.Rpc.StderrTail.Trim()));
            // Set before the failure check, so a turn the server already ended as failed is not
            // interrupted.
            normalEnd = true;
            if (ended.Status == "failed")
            {
                // Falls back to the last error seen during the stream when the end notice carries
                // no detail; the kind and message together choose the error code.
                var raw = ended.ErrorMessage ?? turn.Stream.LastError;
                var kind = ended.ErrorKind ?? turn.Stream.LastErrorKind;
                throw new ProviderException(Id, AppServerErrorMapper.Map(kind, raw), Trim(raw));
            }
            yield return new ReplyUpdate(turn.Stream.Text, true, turn.Stream.Steps,
                                         turn.Stream.Usage, turn.ThreadId);
        }
        finally
        {
            turn.Tracking.Dispose();
            turn.Stream.Dispose();
            // 終了通知まで届かずに抜けた場合は、ターンが残って同じ会話へ次の指示が
            // 詰まるのを防ぐため、ここで止める
            if (!normalEnd && turn.TurnId.Length > 0 && session.IsAlive)
                await InterruptQuietlyAsync(session, turn.ThreadId, turn.TurnId);
            // Uses CancellationToken.None because the caller's token may already be cancelled and
            // status must still return to Ready. Failures reach the caller as exceptions, not
            // through status.
            var cli = await _locator.LocateAsync(CancellationToken.None);
            SetStatus(new ProviderStatus(ProviderState.Ready, cli?.Version));
        }
    }

    /// <summary>
    /// ログインの確認・スレッドの確立・最初の指示の送信を行う。失敗したら購読と承認の追跡を
    /// 片付け、状態を戻してから例外をそのまま流す。
    /// </summary>
    private async Task<Turn> BeginAsync(AppServerSession session, AskRequest request,
        string workDir, AppServerRunMode mode, bool questionMode, CancellationToken ct)
    {
        var options = request.Options;
        AppServerTurnStream? stream = null;
        IDisposable? tracking = null;
        try
        {
            // Everything runs inside Rpc, so RPC and IO errors become ProviderException. The
            // NotLoggedIn exception passes through unchanged, because Rpc catches only
            // RpcException and IOException.
            return await Rpc(async () =>
            {
                // 指示の前にログインを確認する（未ログインなら認証エラーではなく未ログインで出す）
                var account = await session.Auth.ReadAsync(ct);
                if (account.NeedsLogin)
                    throw new ProviderException(Id, ProviderErrorCode.CliNotLoggedIn, null);

                // スレッドを開き、そのスレッドの承認要求の追跡を始める
                var threadId = await session.Conversation.OpenThreadAsync(
                    workDir, options.Model, mode, options.ResumeSessionId, ct);
                // Assigned to the outer variable so the catch can dispose it if a later step
                // fails.
                tracking = session.Approvals.Track(threadId, questionMode);
                // 購読はスレッドの確立の後かつ最初の指示の前
                stream = new AppServerTurnStream(session.Rpc, threadId, workDir);
                var turnId = await session.Conversation.StartTurnAsync(
                    threadId, request.Prompt, workDir, options.Model, mode, ct);
                return new Turn(threadId, turnId, stream, tracking);
            });
        }
        catch
        {
            tracking?.Dispose();
            stream?.Dispose();
            // AskAsync で立てた Busy を戻す
            SetStatus(new ProviderStatus(ProviderState.Ready));
            throw;
        }
    }

    /// <summary>チャットIDをフォルダ名に使える形にし、既定の問いフォルダの直下に用意する</summary>
    private string AskFolder(string chatId)
    {
        // Invalid filename characters, dots and spaces become underscores, and the result is cut
        // to 64 characters. For example, "a b.c/d" becomes "a_b_c_d", and a null or empty ID uses
        // "default".
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string((chatId ?? "")
            .Select(c => Array.IndexOf(invalid, c) >= 0 || c == '.' || c == ' ' ? '_' : c)
            .Take(64)
            .ToArray());
        var dir = Path.Combine(_askRoot, "codex-app-chats", safe.Length == 0 ? "default" : safe);
        Directory.CreateDirectory(dir);
        return dir;
    }

    private async Task<AppServerSession> GetSessionAsync(CancellationToken ct)
    {
        await _sessionLock.WaitAsync(ct);
        try
        {
            // A live session is reused; a dead one is disposed and replaced.
            if (_session is { IsAlive: true } existing)
                return existing;
            _session?.Dispose();
            _session = null;

            var cli = await _locator.LocateAsync(ct)
                      ?? throw new ProviderException(Id, ProviderErrorCode.CliNotFound, null);
            // 起動はタイムアウト付きで行う（呼び出し側の取消も効く）
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The start is cancelled after 30 seconds even if the caller never cancels.
            timeout.CancelAfter(StartTimeout);
            try
            {
                _session = await AppServerSession.StartAsync(
                    _launcher, cli.Path, EnsureAskRoot(), _clientVersion, _openUrl, _approvalCallback, timeout.Token);
                return _session;
            }
            catch (Win32Exception)
            {
                // A Win32Exception from launching the process is reported as not installed.
                throw new ProviderException(Id, ProviderErrorCode.CliNotFound, null);
            }
            catch (Exception ex) when (ex is RpcException or IOException or InvalidOperationException
                                          or OperationCanceledException && !ct.IsCancellationRequested)
            {
                throw new ProviderException(Id, ProviderErrorCode.ServerError,
                    "App Server を起動できませんでした: " + Trim(ex.Message));
            }
        }
        finally
        {
            // Released in finally so that a failed start never leaves the lock held.
            _sessionLock.Release();
        }
    }

    /// <summary>
    /// A subfolder named after the provider ID under the ask root, created if needed and passed as
    /// the session's folder.
    /// </summary>
    private string EnsureAskRoot()
    {
        var dir = Path.Combine(_askRoot, ProviderId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// JSONRPC 応答エラー・切断を ProviderException に変換する。
    /// </summary>
    private async Task<T> Rpc<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (RpcException ex)
        {
            throw new ProviderException(
                Id, AppServerErrorMapper.Map(null, ex.Message), Trim(ex.Message));
        }
        catch (IOException ex)
        {
            throw new ProviderException(Id, ProviderErrorCode.ServerError, Trim(ex.Message));
        }
    }

    /// <summary>
    /// Uses its own 3-second token, not the caller's, because it runs from a finally that often
    /// follows the caller's cancellation.
    /// </summary>
    private static async Task InterruptQuietlyAsync(
        AppServerSession session, string threadId, string turnId)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await session.Conversation.InterruptAsync(threadId, turnId, cts.Token);
        }
        catch (Exception ex) when (ex is RpcException or IOException or OperationCanceledException
                                      or ObjectDisposedException or InvalidOperationException)
        {
            // 止められなくても呼び出し側の処理は失敗させない
        }
    }

    /// <summary>
    /// For example, a 350-character message keeps its first 200 characters, while null or shorter
    /// text is returned unchanged.
    /// </summary>
    private static string? Trim(string? text) =>
        text is not null && text.Length > 200 ? text[..200] : text;

    /// <summary>
    /// Handlers run synchronously on whichever thread changes the status, including AskAsync's
    /// finally.
    /// </summary>
    private void SetStatus(ProviderStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// ask の 1 回分の状態（スレッド ID・ターン ID・ストリーム・承認の追跡）。
    /// </summary>
    private sealed record Turn(string ThreadId, string TurnId,
                               AppServerTurnStream Stream, IDisposable Tracking);
}
