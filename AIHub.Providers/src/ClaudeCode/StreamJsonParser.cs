/*
 * Turns one line of streamed JSON into zero or more app events. Parse drops non-object and
 * malformed lines, then dispatches on the top-level "type". An init system line gives a session
 * start and stream events give text fragments. An assistant message gives one work step per tool
 * call, and a result line gives the final summary with token usage. Helpers read fields
 * defensively, so missing or wrongly typed fields become null, zero or placeholders instead of
 * exceptions.
 */
using System.IO;
using System.Text.Json;
using AIHub.Core.Models;

namespace AIHub.Providers.ClaudeCode;

/// <summary>CLI 実行の途中で流れてくるイベント。</summary>
public abstract record CliEvent;
/// <summary>初めの挨拶（セッションの名と、実際の使用モデル）。</summary>
public sealed record CliSessionStarted(string SessionId, string Model) : CliEvent;
/// <summary>返答本文の一片（部分メッセージ有効時のみ届く）。</summary>
public sealed record CliTextDelta(string Text) : CliEvent;
/// <summary>仕事の節目（どのファイルを読んだか等）。</summary>
public sealed record CliStep(WorkStep Step) : CliEvent;
/// <summary>最後のまとめ。これを受け取った時点で一回の問いは終わる。</summary>
public sealed record CliResult(string Text, string? SessionId, bool IsError, UsageInfo? Usage) : CliEvent;

/// <summary>
/// `claude -p --output-format stream-json` の一行一行を、アプリの言葉に直す。
///
/// CLI の出力の形が変わっても、わからない行は捨てるだけにして、アプリは壊さない。
/// </summary>
public static class StreamJsonParser
{
    private const int CommandPreview = 80;

    public static IReadOnlyList<CliEvent> Parse(string line, string? workingDirectory)
    {
        // A first-character check skips blank and non-JSON lines before paying for a parse.
        if (string.IsNullOrWhiteSpace(line) || line[0] != '{') return [];

        JsonDocument doc;
        try { doc = JsonDocument.Parse(line); }
        catch (JsonException) { return []; }

        using (doc)
        {
            var root = doc.RootElement;
            var type = Str(root, "type");
            switch (type)
            {
                case "system" when Str(root, "subtype") == "init":
                    // An init line without a string session id yields no event.
                    return Str(root, "session_id") is { } session
                        ? [new CliSessionStarted(session, Str(root, "model"))]
                        : [];

                case "stream_event":
                    return TextDelta(root);

                case "assistant":
                    return ToolSteps(root, workingDirectory);

                case "result":
                    return [Result(root)];

                default:
                    return [];
            }
        }
    }

    private static IReadOnlyList<CliEvent> TextDelta(JsonElement root)
    {
        // Only a non-empty text fragment of a content_block_delta counts, and every other delta
        // type is dropped.
        if (root.TryGetProperty("event", out var ev)
            && Str(ev, "type") == "content_block_delta"
            && ev.TryGetProperty("delta", out var delta)
            && Str(delta, "type") == "text_delta"
            && Str(delta, "text") is { Length: > 0 } text)
        {
            return [new CliTextDelta(text)];
        }
        return [];
    }

    private static IReadOnlyList<CliEvent> ToolSteps(JsonElement root, string? workingDirectory)
    {
        if (!root.TryGetProperty("message", out var message)
            || !message.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var steps = new List<CliEvent>();
        // Several tool calls in one message each become their own step, in order, and non-tool
        // parts are skipped.
        foreach (var part in content.EnumerateArray())
        {
            if (Str(part, "type") != "tool_use") continue;
            var name = Str(part, "name") ?? "?";
            // A missing input becomes a default element, which Str treats as a non-object and
            // reads as null.
            var input = part.TryGetProperty("input", out var i) ? i : default;
            steps.Add(new CliStep(StepOf(name, input, workingDirectory)));
        }
        return steps;
    }

    private static WorkStep StepOf(string name, JsonElement input, string? workingDirectory)
    {
        string File() => Relative(Str(input, "file_path") ?? Str(input, "notebook_path") ?? "?", workingDirectory);

        // Unknown tool names still yield a step labelled with the raw name. A search without a
        // pattern shows only the prefix, because concatenating null adds nothing.
        return name switch
        {
            "Read" => new WorkStep("read", "読んだ: " + File()),
            "Edit" or "MultiEdit" or "NotebookEdit" => new WorkStep("edit", "編集した: " + File()),
            "Write" => new WorkStep("write", "作った: " + File()),
            "Bash" => new WorkStep("command", "実行した: " + OneLine(Str(input, "command") ?? "")),
            "Grep" or "Glob" => new WorkStep("search", "探した: " + Str(input, "pattern")),
            _ => new WorkStep("other", name),
        };
    }

    private static CliResult Result(JsonElement root)
    {
        UsageInfo? usage = null;
        if (root.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
        {
            // The input count sums fresh and both cache counts, so 10, 5 and 100 give 115, and a
            // missing field counts as 0.
            usage = new UsageInfo(
                Int(u, "input_tokens") + Int(u, "cache_creation_input_tokens") + Int(u, "cache_read_input_tokens"),
                Int(u, "output_tokens"));
        }

        // Only a JSON true marks an error, so a missing or non-boolean field means success.
        var isError = root.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True;
        return new CliResult(Str(root, "result") ?? "", Str(root, "session_id"), isError, usage);
    }

    private static string Relative(string path, string? workingDirectory)
    {
        if (string.IsNullOrEmpty(workingDirectory)) return path;
        // Trimming and then appending one separator makes "C:\repo" and "C:\repo\" alike where the
        // separator is a backslash. "C:\Repo\src\a.cs" then matches case-insensitively and becomes
        // "src\a.cs", while outside paths stay unchanged.
        var root = workingDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path[root.Length..] : path;
    }

    private static string OneLine(string command)
    {
        var line = command.ReplaceLineEndings(" ").Trim();
        // Line breaks become spaces first, and a 100-character command keeps its first 80
        // characters plus an ellipsis.
        return line.Length <= CommandPreview ? line : line[..CommandPreview] + "…";
    }

    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static int Int(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}
