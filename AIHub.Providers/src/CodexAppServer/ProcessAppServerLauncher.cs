/*
 * Starts the assistant server as a child process with redirected standard streams in UTF-8 and
 * wraps it in a connection. The connection serializes writes to standard input, flushing after
 * each line, and yields standard-output lines until end of stream. A background task keeps reading
 * standard error and keeps only its last 4096 characters for error reporting. Disposing kills the
 * whole process tree and then releases the handle.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;

namespace AIHub.Providers.CodexAppServer;

/// <summary>
/// app-server を実プロセスとして起動する<see cref="IAppServerLauncher"/>の実装。
/// 標準入出力をUTF-8で読み書きし、標準エラーは止まらないよう別タスクで読み、末尾だけを残す。
/// </summary>
public sealed class ProcessAppServerLauncher : IAppServerLauncher
{
    /// <summary>
    /// No preamble, so no byte-order mark is sent ahead of the first line on standard input.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    public IAppServerConnection Start(string file, IReadOnlyList<string> args, string workingDirectory)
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
        // ArgumentList passes each argument as is, so arguments with spaces need no quoting.
        foreach (var a in args) info.ArgumentList.Add(a);

        var process = Process.Start(info)
            ?? throw new InvalidOperationException(file + " を起動できませんでした。");
        return new ProcessConnection(process);
    }

    private sealed class ProcessConnection : IAppServerConnection
    {
        private const int TailLimit = 4096;

        private readonly Process _process;
        /// <summary>
        /// Holds one writer at a time, so lines from concurrent callers are written and flushed
        /// without interleaving.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly StringBuilder _stderr = new();

        public ProcessConnection(Process process)
        {
            _process = process;
            // Not awaited; the task runs until standard error reaches end of stream.
            PumpStderrAsync(); // 標準エラーを読み続けないとプロセスが止まることがある
        }

        public string StderrTail
        {
            // Locks the same builder the pump appends to, so a read never sees a half-done trim.
            get { lock (_stderr) return _stderr.ToString(); }
        }

        public async Task WriteLineAsync(string line, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct);
            try
            {
                await _process.StandardInput.WriteLineAsync(line.AsMemory(), ct);
                await _process.StandardInput.FlushAsync(ct);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async IAsyncEnumerable<string> ReadLinesAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            // ReadLineAsync gives null at end of stream, which ends the enumeration.
            while (await _process.StandardOutput.ReadLineAsync(ct) is { } line)
            {
                yield return line;
            }
        }

        public void Kill()
        {
            try
            {
                // The HasExited check can race with the process exiting; the catch covers that
                // case.
                if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
                // 既に終了している。
            }
        }

        public void Dispose()
        {
            // Kill comes before Dispose because Kill needs the process handle.
            Kill();
            _process.Dispose();
            _writeLock.Dispose();
        }

        private async Task PumpStderrAsync()
        {
            var buf = new char[1024];
            int n;
            while ((n = await _process.StandardError.ReadAsync(buf)) > 0)
            {
                lock (_stderr)
                {
                    _stderr.Append(buf, 0, n);
                    if (_stderr.Length > TailLimit)
                    {
                        // Keeps the newest TailLimit characters: 4000 held plus 1024 read is 5024,
                        // so 928 are removed from the front.
                        _stderr.Remove(0, _stderr.Length - TailLimit);
                    }
                }
            }
        }
    }
}
