/*
 * Describes one prompt sent to a provider: chat id, earlier turns, the new prompt, and options for
 * model, folder, permission and resumable session.
 */
using System.Collections.Generic;

namespace AIHub.Core.Models;

/// <summary>
/// モデルは <b>チャットが必ず渡す</b>。何も入っていなければ送らない
/// 「とりあえず送って、エラーで知る」を作らないため。
/// </summary>
public sealed record AskRequest(
    string ChatId,
    IReadOnlyList<ChatTurn> History,
    string Prompt,
    AskOptions Options);

/// <summary>
/// Each earlier exchange is kept as a prompt paired with its reply.
/// </summary>
public sealed record ChatTurn(string Prompt, string Reply);

public sealed record AskOptions(
    string Model,
    string WorkingDirectory,
    CodePermission Permission,
    // 前回の続きから読む印（時間を置いた会話用）。
    string? ResumeSessionId);
