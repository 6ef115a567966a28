/*
 * Turns the CLI's JSON report into a GeminiReply carrying the response text, summed token usage
 * and error message, and builds prompts with recent turns put first. Output that is empty, does
 * not start with '{', or fails to parse comes back as plain text with no usage or error.
 */
using System.Text.Json;
using AIHub.Core.Models;

namespace AIHub.Providers.Gemini;

/// <summary>
/// Text is empty when the JSON lacks a string response; Usage and Error are null when absent.
/// </summary>
public sealed record GeminiReply(string Text, UsageInfo? Usage, string? Error);

// Gemini CLI の出力は --output-format json の 1 つの報告。応答文は "response"、
// 使用量はモデルごとの tokens.prompt / tokens.candidates を足し上げる。
public static class GeminiOutputParser {
    public static GeminiReply Parse(string output) {
        var text = output.Trim();
        if (text.Length == 0 || text[0] != '{') return new GeminiReply(text, null, null);
        try {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            string? error = null;
            // The error is taken only when it is an object holding message; any other shape leaves
            // it null.
            if (root.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.Object
                && err.TryGetProperty("message", out var msg)) error = msg.GetString();
            var answer = root.TryGetProperty("response", out var response)
                && response.ValueKind == JsonValueKind.String
                ? response.GetString() ?? ""
                : "";
            return new GeminiReply(answer, Usage(root), error);
        } catch (JsonException) {
            return new GeminiReply(text, null, null);
        }
    }

    /// <summary>
    /// Sums prompt and candidates over every model entry, e.g. 100/20 and 50/5 give UsageInfo(150,
    /// 25); a zero total yields null.
    /// </summary>
    private static UsageInfo? Usage(JsonElement root) {
        if (!root.TryGetProperty("stats", out var stats)
            || !stats.TryGetProperty("models", out var models)
            || models.ValueKind != JsonValueKind.Object) return null;
        var input = 0;
        var output = 0;
        foreach (var model in models.EnumerateObject()) {
            if (!model.Value.TryGetProperty("tokens", out var tokens)) continue;
            input += tokens.TryGetProperty("prompt", out var prompt) && prompt.TryGetInt32(out var p) ? p : 0;
            output += tokens.TryGetProperty("candidates", out var cand) && cand.TryGetInt32(out var c) ? c : 0;
        }
        return input + output == 0 ? null : new UsageInfo(input, output);
    }

    /// <summary>会話の履歴を入力プロンプトに前置したものを作る。</summary>
    public static string WithHistory(IReadOnlyList<ChatTurn> history, string prompt, int maxTurns = 6) {
        // Without history the prompt passes through unchanged; otherwise the latest maxTurns turns
        // are written as pairs before the question header.
        if (history.Count == 0) return prompt;
        var sb = new System.Text.StringBuilder("これまでの会話:\n");
        // 直近数ターンだけ取る。履歴全体では入力プロンプトが際限なく長くなる。
        foreach (var turn in history.TakeLast(maxTurns)) sb.Append("利用者: ").Append(turn.Prompt).Append('\n') .Append("あなた: ").Append(turn.Reply).Append("\n\n");
        return sb.Append("今回の質問:\n").Append(prompt).ToString();
    }
}
