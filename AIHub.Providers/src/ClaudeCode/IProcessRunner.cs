/*
 * Replaceable hook that starts an external process with arguments, an optional working directory
 * and stdin text, and returns a handle that streams stdout lines, awaits the exit code and exposes
 * the end of stderr.
 */
namespace AIHub.Providers.ClaudeCode;

/// <summary>
/// 外部プロセス起動の差し替え口。
/// </summary>
public interface IProcessRunner
{
    IRunningProcess Start(string file, IReadOnlyList<string> args, string? workingDirectory, string? stdin);
}

public interface IRunningProcess : IDisposable
{
    /// <summary>stdout を行単位で流し続ける（プロセス終了まで列挙し終わる）。</summary>
    IAsyncEnumerable<string> StdoutLines(CancellationToken ct);

    Task<int> WaitForExitAsync(CancellationToken ct);

    string StderrTail { get; }

    /// <summary>中断時。子プロセスツリーごと落とす。</summary>
    void KillTree();
}
