/*
 * Keeps only notifications for one thread and turns each into zero or more AppServerEvent records.
 * Map dispatches on the method name and hands completed items to Item, which builds WorkStep
 * labels with Relative and OneLine. The helpers read fields loosely, so a missing or mistyped
 * field becomes null, 0 or a default label instead of an exception.
 */
using System.Text.Json;
using AIHub.Core.Models;

namespace AIHub.Providers.CodexAppServer;

/// <summary>Raw notifications -> events. Pure.</summary>
public static class AppServerNotificationMapper
{
    /// <summary>
    /// Maximum number of command characters shown in a step label.
    /// </summary>
    private const int CommandPreview = 80;

    public static IReadOnlyList<AppServerEvent> Map(RpcNotification n, string threadId, string workingDirectory)
    {
        var p = n.Params;
        // Params that are not an object yield nothing, and so does a missing or non-string
        // threadId, because Str then returns null, which fails the comparison.
        if (p.ValueKind != JsonValueKind.Object || Str(p, "threadId") != threadId) return [];
        switch (n.Method)
        {
            case "item/agentMessage/delta":
                // A delta that is empty or has no itemId is dropped.
                if (Str(p, "itemId") is { } itemId && Str(p, "delta") is { Length: > 0 } delta)
                    return [new AgentTextDelta(itemId, delta)];
                break;

            case "item/completed":
                if (p.TryGetProperty("item", out var item)) return Item(item, workingDirectory);
                break;

            case "thread/tokenUsage/updated":
                // Only the "last" usage block is read.
                if (p.TryGetProperty("tokenUsage", out var usage) && usage.TryGetProperty("last", out var last))
                    return [new UsageEvent(new UsageInfo(Int(last, "inputTokens"), Int(last, "outputTokens")))];
                break;

            case "error":
                // A missing message becomes an empty string, and willRetry counts only when it is
                // the JSON literal true.
                if (p.TryGetProperty("error", out var err))
                    return [new ErrorEvent(Str(err, "message") ?? "",
                        ErrorKind(err), p.TryGetProperty("willRetry", out var w) && w.ValueKind == JsonValueKind.True)];
                break;

            case "turn/completed":
                if (p.TryGetProperty("turn", out var turn))
                {
                    var status = Str(turn, "status") ?? "completed";
                    // Error details are attached only when the error is an object.
                    if (turn.TryGetProperty("error", out var turnError) && turnError.ValueKind == JsonValueKind.Object)
                        return [new TurnEnded(status, Str(turnError, "message"), ErrorKind(turnError))];
                    return [new TurnEnded(status, null, null)];
                }
                break;
        }
        return [];
    }

    private static IReadOnlyList<AppServerEvent> Item(JsonElement item, string workingDirectory)
    {
        switch (Str(item, "type"))
        {
            case "agentMessage":
                if (Str(item, "id") is { } itemId && Str(item, "text") is { } text)
                    return [new AgentTextFinal(itemId, text)];
                break;
            case "commandExecution":
            {
                var cmd = OneLine(Str(item, "command") ?? "");
                // Any status other than declined or failed, including a missing one, is reported
                // as a command that ran.
                return Str(item, "status") switch
                {
                    "declined" => [new StepEvent(new WorkStep("command", "実行しなかった: " + cmd))],
                    "failed" => [new StepEvent(new WorkStep("command", "失敗した: " + cmd))],
                    _ => [new StepEvent(new WorkStep("command", "実行した: " + cmd))],
                };
            }
            case "fileChange":
                if (item.TryGetProperty("changes", out var changes) && changes.ValueKind == JsonValueKind.Array)
                {
                    // A failed or declined item marks every listed change as failed, whatever its
                    // kind.
                    var failed = Str(item, "status") is "failed" or "declined";
                    var list = new List<AppServerEvent>();
                    foreach (var change in changes.EnumerateArray())
                    {
                        var path = Relative(Str(change, "path") ?? "?", workingDirectory);
                        // Kind add gives a write step and delete an other step; any other kind,
                        // including a missing one, gives an edit step.
                        list.Add(new StepEvent(failed
                            ? new WorkStep("other", "変更できなかった: " + path)
                            : ChangeKind(change) switch
                            {
                                "add" => new WorkStep("write", "作った: " + path),
                                "delete" => new WorkStep("other", "削除した: " + path),
                                _ => new WorkStep("edit", "編集した: " + path),
                            }));
                    }
                    return list;
                }
                break;
            case "webSearch":
                // A missing query leaves nothing after the prefix, because concatenating null adds
                // nothing.
                return [new StepEvent(new WorkStep("search", "探した: " + Str(item, "query")))];
            case "mcpToolCall":
                // Missing server or tool names are left empty, so the label can be just "/".
                return [new StepEvent(new WorkStep("other", Str(item, "server") + "/" + Str(item, "tool")))];
        }
        return [];
    }

    // The change kind is a plain string or an object with a "type" string.
    private static string? ChangeKind(JsonElement change)
    {
        if (!change.TryGetProperty("kind", out var kind)) return null;
        return kind.ValueKind == JsonValueKind.String ? kind.GetString() : Str(kind, "type");
    }

    // codexErrorInfo is a string or an object whose first key names the kind.
    private static string? ErrorKind(JsonElement error)
    {
        if (!error.TryGetProperty("codexErrorInfo", out var info)) return null;
        if (info.ValueKind == JsonValueKind.String) return info.GetString();
        if (info.ValueKind == JsonValueKind.Object)
            foreach (var p in info.EnumerateObject()) return p.Name;
        return null;
    }

    private static string Relative(string path, string workingDirectory)
    {
        if (string.IsNullOrEmpty(workingDirectory)) return path;
        // Trailing separators are trimmed and one platform separator is added, so "/home/u/repo"
        // and "/home/u/repo/" give the same prefix, and "/home/u/repo/src/a.cs" becomes "src/a.cs"
        // where the separator is "/".
        var prefix = workingDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        // Matching ignores case; a path outside the directory is returned unchanged.
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path[prefix.Length..] : path;
    }

    private static string OneLine(string command)
    {
        // A 100-character command keeps its first 80 characters followed by "…".
        var one = command.ReplaceLineEndings(" ").Trim();
        return one.Length > CommandPreview ? one[..CommandPreview] + "…" : one;
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// TryGetInt32 fails on fractional or out-of-range numbers, and like a missing field these give
    /// 0.
    /// </summary>
    private static int Int(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
}
