/*
 * Kinds of approval request, command or file change, and the four decisions that an async callback
 * returns for each request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AIHub.Providers.CodexAppServer;

public enum ApprovalKind
{
    Command,
    FileChange,
}

public enum ApprovalDecision
{
    Accept,           // 今回だけ承認
    AcceptForSession, // セッション中は同種を聞かない
    Decline,          // 拒否 → 実行されない
    Cancel,           // 中断
}

/// <summary>承認要求に対する判断を返す。</summary>
public delegate Task<ApprovalDecision> ApprovalCallback(
    ApprovalRequest request, CancellationToken ct);
