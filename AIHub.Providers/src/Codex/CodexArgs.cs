/*
 * Builds the argument list for a codex exec run with JSON output and a sandbox mode. The sandbox
 * must be one of three names, and model and session id values must pass a character check before
 * they are added. For example, Build("read-only", "m1", "s1") gives exec --json --sandbox
 * read-only --skip-git-repo-check --model m1 resume s1 -.
 */
using System.Text.RegularExpressions;
using AIHub.Core.Models;

namespace AIHub.Providers.Codex;

/// <summary>codex の固定引数。内容はファイルではなく stdin で渡す。</summary>
public static partial class CodexArgs
{
    private static readonly string[] Sandboxes =
        ["read-only", "workspace-write", "danger-full-access"];

    public static IReadOnlyList<string> Build(string sandbox,
        string? model, string? resumeSessionId)
    {
        // The match is exact and case-sensitive, so "Read-Only" is rejected.
        if (!Sandboxes.Contains(sandbox))
            throw new ArgumentException("sandbox が正しくありません。", nameof(sandbox));

        List<string> args =
        [
            "exec", "--json",
            "--sandbox", sandbox,
            "--skip-git-repo-check",
        ];
        if (!string.IsNullOrEmpty(model))
        {
            args.Add("--model");
            args.Add(Safe(model, nameof(model)));
        }

        if (!string.IsNullOrEmpty(resumeSessionId))
        {
            args.Add("resume");
            args.Add(Safe(resumeSessionId, nameof(resumeSessionId)));
        }

        args.Add("-");
        return args;
    }

    /// <summary>
    /// Edit and Full map to writable modes; every other value, including unknown ones, falls back
    /// to read-only.
    /// </summary>
    public static string SandboxOf(CodePermission permission) => permission switch
    {
        CodePermission.AcceptEdits => "workspace-write",
        CodePermission.BypassAll => "danger-full-access",
        _ => "read-only",
    };

    private static string Safe(string value, string what)
    {
        if (!SafeValue().IsMatch(value))
            throw new ArgumentException($"{what} に使えない文字が含まれています。", what);
        return value;
    }

    /// <summary>
    /// The first character must be a letter or digit, and the rest may also include dot,
    /// underscore, colon and hyphen. A leading hyphen is rejected, so "-x" cannot be read as an
    /// option, while "a.b:1" passes; empty text and spaces fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:-]*$")]
    private static partial Regex SafeValue();
}
