/*
 * Describes an approval request raised for a command.
 */
using AIHub.Core.Models;

namespace AIHub.Providers.CodexAppServer;

public sealed record ApprovalRequest(ApprovalKind Kind, string? ThreadId, string? ItemId, string? Reason,
    string? Command, string? Cwd, string? GrantRoot);
