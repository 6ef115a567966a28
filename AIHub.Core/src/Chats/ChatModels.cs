/*
 * Immutable records describe a saved conversation: a ChatDetail holds its turns, each StoredTurn
 * holds the prompt, its target provider names and the replies, and each StoredReply carries its
 * text, work steps, usage, status and duration, and names its turn by TurnId. ChatProviderState
 * holds per-chat provider settings, and PromptItem holds prompt library entries.
 */
namespace AIHub.Core.Chats;

using AIHub.Core.Models;

public sealed record StoredReply(
    string Id,
    string TurnId,
    string Provider,
    string Model,
    string Text,
    IReadOnlyList<WorkStep> Steps,
    UsageInfo? Usage,
    ReplyStatus Status,
    long DurationMs,
    bool Saved,
    DateTimeOffset CreatedAt);

public sealed record StoredTurn(
    string Id,
    string Prompt,
    IReadOnlyList<string> Targets,
    DateTimeOffset CreatedAt,
    IReadOnlyList<StoredReply> Replies);

public sealed record ChatDetail(
    string Id,
    string Title,
    IReadOnlyList<StoredTurn> Turns);

public sealed record ChatProviderState(
    string ChatId,
    string Provider,
    string Model,
    string? SessionId,
    string WorkingDir,
    CodePermission Permission);

public sealed record PromptItem(
    string Id,
    string Title,
    string Body,
    string Category,
    int SortOrder);
