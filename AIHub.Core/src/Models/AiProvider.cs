/*
 * Defines enums that classify providers, their readiness, reply progress, API wire format,
 * code-edit permission and error causes. It also defines IAiProvider, the contract each AI service
 * implements. A caller checks readiness with EnsureReadyAsync, then streams ReplyUpdate items from
 * AskAsync, while Status and StatusChanged report state.
 */
namespace AIHub.Core.Models;

public enum ProviderKind { Api, Local, Cli, DesktopApp, Web, Plan }

public enum ProviderState { Ready, NeedsSetup, Checking, Busy, Error }

public enum ReplyStatus { Pending, Streaming, Done, Stopped, Failed }

public enum ApiProtocol { Anthropic, OpenAiCompatible }

public enum CodePermission { ReadOnly, AcceptEdits, BypassAll }

/// <summary>
/// Covers key, billing, rate, server, network, model, context, local-server, CLI and working-folder
/// failures, with Unknown as the catch-all.
/// </summary>
public enum ProviderErrorCode
{
    InvalidKey,
    InsufficientCredit,
    RateLimited,
    ServerError,
    Offline,
    ModelNotFound,
    ContextTooLong,
    Stalled,
    LocalServerDown,
    CliNotFound,
    CliNotLoggedIn,
    PermissionDenied,
    WorkingDirMissing,
    Unknown,
}

/// <summary>
/// app が組み込む AI プロバイダーのインターフェースです。
/// </summary>
public interface IAiProvider
{
    string Id { get; }
    string Name { get; }
    ProviderKind Kind { get; }
    ProviderStatus Status { get; }
    event EventHandler<ProviderStatus> StatusChanged;

    /// <summary>準備状態を調べて、その状態を返します。</summary>
    Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct);

    /// <summary>質問して返答をストリームで返します。</summary>
    IAsyncEnumerable<ReplyUpdate> AskAsync(AskRequest request, CancellationToken ct);

    /// <summary>プロバイダーのアプリを開きます。</summary>
    Task OpenAppAsync(CancellationToken ct);
}
