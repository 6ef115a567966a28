/*
 * Turns single lines of the assistant's JSON output into lists of event records, one line per
 * call, with no state kept between calls. Parse checks the top-level type. Completed items go to
 * Item, which picks a progress step by the item's own type. File changes produce one step per
 * entry in their changes array. The Str and Int helpers read fields loosely, giving null or 0
 * instead of throwing. The working directory is used only to shorten file paths.
 */
using System.Text.Json;
using AIHub.Core.Models;

namespace AIHub.Providers.Codex;

/// <summary><c>turn.completed</c>。</summary>
public sealed record CodexTurnCompleted(UsageInfo? Usage) : CodexEvent;

/// <summary>終端の失敗(<c>turn.failed</c>)。</summary>
public sealed record CodexTurnFailed(string Message) : CodexEvent;

/// <summary>
/// 終端ではない stream-error(<c>error</c> イベント)。
/// </summary>
public sealed record CodexStreamError(string Message) : CodexEvent;

public static class CodexEventParser
{
    /// <summary>1 つのコマンドの表示に使う最大字数(これを超えたら切る)。</summary>
    private const int CommandPreview = 80;

    /// <summary>
    /// 受信した 1 行を <see cref="CodexEvent"/> の列へ変換する。
    /// JSON オブジェクトでない行は空の列を返すので呼び出し側で選り分けなくてよい。
    /// 読めない行や知らないイベントは落とす。
    /// </summary>
    /// <param name="line">受信した 1 行。</param>
    /// <param name="workingDirectory">issuing dir — 絶対パスを相対へ直すのに使う。</param>
    public static IReadOnlyList<CodexEvent> Parse(string line, string? workingDirectory)
    {
        // Blank lines and lines not starting with a brace, such as plain log text, return an empty
        // list without a parse attempt. A line with whitespace before the brace is also dropped,
        // because only the first character is checked.
        if (string.IsNullOrWhiteSpace(line) || line[0] != '{')
            return [];
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(line);
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty list, so one bad line does not stop the caller's
            // loop.
            return [];
        }

        // Every value is read out as a string or int inside this block, because JsonElement values
        // cannot be used after the document is disposed.
        using (document)
        {
            var root = document.RootElement;
            switch (Str(root, "type"))
            {
                case "thread.started":
                    // A missing or empty thread id produces no event at all.
                    if (Str(root, "thread_id") is { Length: > 0 } threadId)
                        return [new CodexThreadStarted(threadId)];
                    return [];

                case "item.completed":
                    return root.TryGetProperty("item", out var completedItem) ? Item(completedItem, workingDirectory) : [];

                case "turn.completed":
                    // This is always emitted, even when usage is absent; Usage then returns null.
                    return [new CodexTurnCompleted(Usage(root))];

                case "turn.failed":
                    return [new CodexTurnFailed(ErrorMessage(root))];

                case "error":
                    // An error with no readable message is still reported, with an empty message.
                    return [new CodexStreamError(Str(root, "message") ?? "")];

                default:
                    return [];
            }
        }
    }

    /// <summary>
    /// <c>item.completed</c> の内側 ── <c>item.type</c> ごとに進捗の 1 ステップへ変換する。
    /// 知らない type は何も出さない。
    /// </summary>
    private static IReadOnlyList<CodexEvent> Item(JsonElement item, string? workingDirectory)
    {
        switch (Str(item, "type"))
        {
            case "agent_message":
                return Str(item, "text") is { Length: > 0 } text ? [new CodexAgentMessage(text)] : [];

            case "command_execution":
                var command = OneLine(Str(item, "command") ?? "");
                var status = Str(item, "status");
                // Any other status, including a missing one, is reported as a command that ran.
                if (status is "declined" or "failed")
                    return [new CodexStep(new("command", (status == "declined" ? "実行しなかった: " : "失敗した: ") + command))];
                return [new CodexStep(new("command", "実行した: " + command))];

            case "file_change":
                return FileChanges(item, workingDirectory);

            case "web_search":
                // If query is missing, Str returns null and concatenation adds nothing, so the
                // label ends after its prefix.
                return [new CodexStep(new("search", "探した: " + Str(item, "query")))];

            case "mcp_tool_call":
                // With both server and tool missing, the label is just "/".
                return [new CodexStep(new("other", Str(item, "server") + "/" + Str(item, "tool")))];

            default:
                return [];
        }
    }

    /// <summary>
    /// <c>file_change</c> item は <c>changes</c> 配列を持つ。変更ごとに何をしたかを出して
    /// パスは issuing dir から相対にする。
    /// <c>status</c> が failed/declined の item はどの変更も「変更できなかった」にする。
    /// 形が想定外なら何も出さない。
    /// </summary>
    private static IReadOnlyList<CodexEvent> FileChanges(JsonElement item, string? workingDirectory)
    {
        if (!item.TryGetProperty("changes", out var changes) || changes.ValueKind != JsonValueKind.Array)
            return [];
        // Status belongs to the whole item, so one failure marks every change in it.
        var failed = Str(item, "status") is "failed" or "declined";
        var events = new List<CodexEvent>();
        foreach (var change in changes.EnumerateArray())
        {
            // A change without a string path is shown as "?".
            var path = Relative(Str(change, "path") ?? "?", workingDirectory);
            // Any kind other than add or delete, including a missing kind, is shown as an edit.
            events.Add(new CodexStep(failed ? new("other", "変更できなかった: " + path) : Str(change, "kind") switch
            {
                "add" => new("write", "作った: " + path),
                "delete" => new("other", "削除した: " + path),
                _ => new("edit", "編集した: " + path),
            }));
        }
        return events;
    }

    /// turn.completed.usage — token 欄だけを読む(UsageInfo はそれしか持たない)。
    private static UsageInfo? Usage(JsonElement root)
    {
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
            return null;
        // A missing count, a non-number or a value outside the int range becomes 0.
        return new(Int(usage, "input_tokens"), Int(usage, "output_tokens"));
    }

    /// <summary>
    /// <c>turn.failed</c> の <c>error.message</c>。<c>error</c> が無ければ直下の <c>message</c>、
    /// どちらも読めなければ空文字。
    /// </summary>
    private static string ErrorMessage(JsonElement root) =>
        root.TryGetProperty("error", out var error) ? Str(error, "message") ?? "" : Str(root, "message") ?? "";

    /// <summary>絶対パスを issuing dir から切った相対パスに直す。</summary>
    private static string Relative(string path, string? workingDirectory)
    {
        if (string.IsNullOrEmpty(workingDirectory))
            return path;
        // Example with a backslash separator: "C:\repo\" is trimmed to "C:\repo" and becomes
        // "C:\repo\", so "c:\Repo\src\a.cs" turns into "src\a.cs". The match ignores case. A path
        // equal to the directory itself stays unchanged.
        var prefix = workingDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return path;
        return path[prefix.Length..];
    }

    /// <summary>複数行の command を 1 行へ潰し、上限字数で切る。</summary>
    private static string OneLine(string command)
    {
        var flat = command.ReplaceLineEndings(" ").Trim();
        // Example: a 100-character command keeps its first 80 characters and gains an ellipsis, 81
        // characters in all.
        return flat.Length > CommandPreview ? flat[..CommandPreview] + "…" : flat;
    }

    /// <summary>
    /// Returns null for a non-object element, a missing name, or a value that is not a string, such
    /// as a number or JSON null.
    /// </summary>
    private static string? Str(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private static int Int(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : 0;
}
