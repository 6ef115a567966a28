/*
 * Replaceable hooks for the app-server process. A launcher starts the process with arguments and a
 * working directory. The connection it returns writes JSON lines to the process, pumps its stdout
 * lines, exposes the end of stderr and can kill the process.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIHub.Providers.CodexAppServer;

/// <summary>app-server プロセスの差し替え口。</summary>
public interface IAppServerConnection : System.IDisposable
{
    /// <summary>改行で終わる JSON 1行を送る。</summary>
    Task WriteLineAsync(string line, CancellationToken ct);

    /// <summary>stdout を改行区切りで流し続けるポンプ。終了まで列挙し終わらない。</summary>
    IAsyncEnumerable<string> ReadLinesAsync(CancellationToken ct);

    /// <summary>stderr の末尾。</summary>
    string StderrTail { get; }

    void Kill();
}

public interface IAppServerLauncher
{
    IAppServerConnection Start(string file, IReadOnlyList<string> args, string? workingDirectory);
}
