/*
 * Builds the argument list for one non-interactive Claude Code run: print mode with streamed JSON
 * events (partial messages on, so text arrives in pieces), the permission mode for the chosen code
 * permission, and the model and resumed session when given. The prompt itself goes in on stdin.
 */
using AIHub.Core.Models;

namespace AIHub.Providers.ClaudeCode;

public static class ClaudeCodeArgs
{
    public static IReadOnlyList<string> Build(AskOptions options)
    {
        var args = new List<string>
        {
            "-p", "--output-format", "stream-json", "--verbose", "--include-partial-messages",
            "--permission-mode", options.Permission switch
            {
                CodePermission.AcceptEdits => "acceptEdits",
                CodePermission.BypassAll => "bypassPermissions",
                _ => "default",
            },
        };
        if (!string.IsNullOrEmpty(options.Model)) args.AddRange(["--model", options.Model]);
        if (!string.IsNullOrEmpty(options.ResumeSessionId)) args.AddRange(["--resume", options.ResumeSessionId]);
        return args;
    }
}
