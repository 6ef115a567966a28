/*
 * Starts a child process with all three standard streams redirected as UTF-8, writes the whole
 * prompt to its input and then closes that input. It returns a wrapper around the process. The
 * wrapper drains error output in the background into a bounded tail and yields output lines as
 * they arrive. It waits for exit only after the drain finishes, and it kills the whole process
 * tree on request or on dispose.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;

namespace AIHub.Providers.ClaudeCode;

/// <summary>
/// 実プロセスの起動。親の CLAUDECODE 変数を落とすのは、入れ子起動（claude の中から
/// claude を呼ぶのと同じ状況）を許すため — 残すと起動直後に弾かれる。
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    /// <summary>
    /// Encoding without a byte order mark, so the prompt sent to the child does not begin with BOM
    /// bytes.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly IReadOnlyCollection<string> _removeEnvironment;

    public ProcessRunner(IReadOnlyCollection<string>? removeEnvironment = null)
    {
        // A null argument falls back to the single default name, while an empty collection removes
        // nothing.
        _removeEnvironment = removeEnvironment ?? ["CLAUDECODE"];
    }

    public IRunningProcess Start(
        string file, IReadOnlyList<string> args, string? workingDirectory, string stdin)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
            WorkingDirectory = workingDirectory,
            CreateNoWindow = true,
        };
        // ArgumentList passes each element as its own argument, so spaces and quotes need no
        // manual escaping.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        foreach (var key in _removeEnvironment) info.Environment.Remove(key);

        var process = Process.Start(info) ?? throw new InvalidOperationException(file + " を起動できませんでした。");
        return new RunningProcess(process, stdin);
    }

    private sealed class RunningProcess : IRunningProcess
    {
        private const int TailLimit = 4096;

        private readonly Process _process;
        private readonly Task _stderrPump;
        private readonly StringBuilder _stderr = new();

        public RunningProcess(Process process, string stdin)
        {
            _process = process;
            // stderr は読み続けないと、プロセスがバッファを埋めて止まる。
            _stderrPump = PumpStderrAsync();
            // The pump starts before this synchronous write, so a child that fills its error pipe
            // before reading input cannot stall the write.
            try
            {
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // 起動直後に死んだケース — あとで終了コードが本当の理由を持つ。
            }
        }

        public string StderrTail { get { lock (_stderr) return _stderr.ToString(); } }

        public async Task<int> WaitForExitAsync(CancellationToken ct)
        {
            await _process.WaitForExitAsync(ct);
            // Awaiting the drain after exit means StderrTail holds everything the child wrote by
            // the time the exit code is returned.
            await _stderrPump;
            return _process.ExitCode;
        }

        public void KillTree()
        {
            try
            {
                if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // 消えていたならいい。
            }
        }

        public void Dispose()
        {
            // Killing first keeps the child and its descendants from outliving the wrapper.
            KillTree();
            _process.Dispose();
        }

        private async Task PumpStderrAsync()
        {
            var buffer = new char[1024];
            int read;
            while ((read = await _process.StandardError.ReadAsync(buffer)) > 0)
            {
                lock (_stderr)
                {
                    _stderr.Append(buffer, 0, read);
                    // Keeps only the last 4096 characters: with 4000 stored and 1000 read, the
                    // length of 5000 drops the first 904.
                    if (_stderr.Length > TailLimit) _stderr.Remove(0, _stderr.Length - TailLimit);
                }
            }
        }

        public async IAsyncEnumerable<string> StdoutLines([EnumeratorCancellation] CancellationToken ct)
        {
            // The loop ends when the output stream reaches its end, and the token cancels a
            // pending read.
            while (await _process.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                yield return line;
            }
        }
    }
}
