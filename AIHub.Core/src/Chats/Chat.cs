namespace AIHub.Core.Chats;

using System.Collections.Generic;
using AIHub.Core.Models;
using AIHub.Core.Notices;

/// <summary>The stream has opened: the reply is now addressable for user commands.</summary>
public sealed record ReplyStarted(string ChatId, string TurnId, string ReplyId,
    string ProviderId, string Model);

/// <summary>Text delta of a reply.</summary>
public sealed record ReplyDelta(string ReplyId, string Text);

/// <summary>Intermediate activity of the agent; it never becomes committed message text.</summary>
public sealed record ReplyStep(string ReplyId, WorkStep Step);

/// <summary>Final result of the assistant.</summary>
public sealed record ReplyDone(string ReplyId, string Text, UsageInfo? Usage, long DurationMs,
    string Status);

/// <summary>The stream failed.</summary>
public sealed record ReplyError(string ReplyId, Notice Notice);

/// <summary>What `SendAsync` needs to know where to send.</summary>
public sealed record SendTarget(string ProviderId, string Model, string? WorkingDirectory,
    CodePermission Permission);

/// <summary>What `SendAsync` returns: the committed turn and the reply assigned to each<br />
/// assistant, by alias.</summary>
public sealed record SendResult(string ChatId, string TurnId,
    IReadOnlyDictionary<string, string> ReplyIds);
