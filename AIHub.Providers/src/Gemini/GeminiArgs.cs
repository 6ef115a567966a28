/*
 * Builds the argument list for the CLI with a fixed stub prompt (the real prompt goes in through
 * stdin), JSON output, and an approval mode chosen from the question mode and the permission.
 */
using System.Text.RegularExpressions;
using AIHub.Core.Models;

namespace AIHub.Providers.Gemini;

public static partial class GeminiArgs {
    // プロンプト本文は標準入力から渡すので、位置引数には触れる値を一切含めない。
    // --prompt (-p) に空でない値を足すと、標準入力と追記された値の両方がプロンプトになる。
    // スタブは固定の一文だけにする。
    public const string PromptStub = "Respond to the request above.";

    // モデル名は英数字で始まり . _ : - だけを許す。
    // 合わない値は正規化せずに拒否する。
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:-]*$")]
    private static partial Regex SafeValue();

    /// <summary>起動引数を組む。プロンプトは標準入力から渡す。</summary>
    public static IReadOnlyList<string> Build(CodePermission permission, bool questionMode, string? model) {
        // Question mode always selects plan, whatever the permission; otherwise Edit maps to
        // auto_edit, FullAccess to yolo, and anything else to default.
        var args = new List<string> {
            "-p", PromptStub, "--output-format", "json",
            "--approval-mode",
            questionMode ? "plan" : permission switch {
                CodePermission.AcceptEdits => "auto_edit",
                CodePermission.BypassAll => "yolo",
                _ => "default",
            },
        };
        if (!string.IsNullOrEmpty(model)) {
            args.Add("--model");
            // A rejected model throws after --model was added, so the partly built list is never
            // returned.
            if (!SafeValue().IsMatch(model)) throw new ArgumentException("model に使えない文字が含まれています。", nameof(model));
            args.Add(model);
        }
        return args;
    }
}
