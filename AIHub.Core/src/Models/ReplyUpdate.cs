/*
 * Describes one update of a reply: new text, whether it is the last, work steps, token usage and a
 * session id; only Done is non-nullable.
 */
using System.Collections.Generic;

namespace AIHub.Core.Models;

/// <summary>Provider → 返答</summary>
public sealed record ReplyUpdate(
    string? Text,
    bool Done,
    IReadOnlyList<WorkStep>? Steps,
    UsageInfo? Usage,
    string? SessionId);

public sealed record WorkStep(string Kind, string Summary);

/// <summary>
/// 使った分だけ。<b>料金そのものはここに入れない</b>
/// （一覧はベンチ売りではない）。
/// </summary>
public sealed record UsageInfo(int InputTokens, int OutputTokens);
