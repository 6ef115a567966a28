/*
 * Runs the coding assistant's command-line tool once per question and turns the JSON-style events
 * it writes to stdout into a growing series of ReplyUpdate values. AskAsync picks a working folder
 * and sandbox level, locates the executable again, and starts the process with the prompt. It
 * keeps the process in _running until the run ends so that Dispose can kill any that are still
 * running. Status goes to Busy when a process starts and back to Ready in the finally block once
 * none is left, and StatusChanged is raised on every change.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using AIHub.Core.Models;
using AIHub.Providers.ClaudeCode;
using AIHub.Providers.Setup;

namespace AIHub.Providers.Codex;

/// <summary>Codex CLI ベースの AI プロバイダー。</summary>
public sealed class CodexProvider(
    CliLocator locator, IProcessRunner runner, Action<string>? openUrl = null,
    string? askFolderRoot = null) : IAiProvider
{
    public const string ProviderId = "codex";

    // チャットごとの一時フォルダのルート
    private readonly string _askRoot = Path.GetFullPath(askFolderRoot ?? Path.Combine(
        Path.GetTempPath(), "AIHub", "ask"));
    /// <summary>
    /// Used as a thread-safe set of live processes. The byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<IRunningProcess, byte> _running = new();
    private ProviderStatus _status = new(ProviderState.NeedsSetup, null, null);

    public string Id => locator.Definition.Id;
    public string Name => locator.Definition.Name;
    public ProviderKind Kind => ProviderKind.Cli;
    public ProviderStatus Status => _status;
    public CliInstall? Install { get; private set; }
    public event EventHandler<ProviderStatus>? StatusChanged;

    public async Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct)
    {
        Install = await locator.LocateAsync(ct);
        SetStatus(Install is null
            ? new ProviderStatus(ProviderState.NeedsSetup, "見つかりません",
                ProviderErrorCode.CliNotFound)
            : new ProviderStatus(ProviderState.Ready, Install.Version));
        return _status;
    }

    public Task OpenAppAsync(CancellationToken ct)
    {
        if (locator.Definition.InstallUrl is { } url) openUrl?.Invoke(url);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<ReplyUpdate> AskAsync(AskRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var options = request.Options;
        string workingDirectory;
        string sandbox;
        // With no project folder, the chat's scratch folder is used and the sandbox is forced to
        // read-only, whatever permission was requested.
        if (string.IsNullOrWhiteSpace(options.WorkingDirectory))
        {
            workingDirectory = AskFolder(request.ChatId);
            sandbox = CodexArgs.SandboxOf(CodePermission.ReadOnly);
        }
        else
        {
            workingDirectory = options.WorkingDirectory;
            // A project folder is never created here; it must already exist.
            if (!Directory.Exists(workingDirectory))
                throw new ProviderException(Id, ProviderErrorCode.WorkingDirMissing, workingDirectory);
            sandbox = CodexArgs.SandboxOf(options.Permission);
        }

        // The tool is located on every ask, which also refreshes Install for the Ready status set
        // in finally.
        var install = await locator.LocateAsync(ct)
            ?? throw new ProviderException(Id, ProviderErrorCode.CliNotFound);
        Install = install;
        var arguments = CodexArgs.Build(sandbox, options.Model, options.ResumeSessionId);
        IRunningProcess proc;
        // A Win32Exception while starting the process is reported as CliNotInstalled.
        try { proc = runner.Start(install.Path, arguments, workingDirectory, request.Prompt); }
        catch (System.ComponentModel.Win32Exception)
        { throw new ProviderException(Id, ProviderErrorCode.CliNotFound); }
        _running[proc] = 0;
        SetStatus(new ProviderStatus(ProviderState.Busy, null));

        try
        {
            // Cancelling kills the whole process tree, which ends the stdout loop.
            using var reg = ct.Register(proc.KillTree);
            var buffer = new StringBuilder();
            var steps = new List<WorkStep>();
            var sessionId = options.ResumeSessionId;
            CodexTurnCompleted? turn = null;
            string? turnFailure = null, streamError = null;

            await foreach (var line in proc.StdoutLines(ct))
            {
                foreach (var evt in CodexEventParser.Parse(line, workingDirectory))
                {
                    switch (evt)
                    {
                        case CodexThreadStarted t: sessionId = t.ThreadId; break;
                        case CodexAgentMessage m:
                            // Agent messages are joined with a blank line. Each update carries the
                            // full text so far, not a delta, plus a copy of the steps list.
                            if (buffer.Length > 0) buffer.Append("\n\n");
                            buffer.Append(m.Text);
                            yield return new ReplyUpdate(buffer.ToString(), false, [.. steps], null, sessionId);
                            break;
                        case CodexStep st:
                            steps.Add(st.Step);
                            yield return new ReplyUpdate(buffer.ToString(), false, [.. steps], null, sessionId);
                            break;
                        case CodexTurnCompleted c: turn = c; break;
                        case CodexTurnFailed f: turnFailure = f.Message; break;
                        case CodexStreamError e: streamError = e.Message; break;
                    }
                }
            }

            var exit = await proc.WaitForExitAsync(ct);
            // Success needs a turn-completed event and no turn-failed event. The message comes
            // first from the turn failure, then the stream error, then the exit code with the
            // stderr tail. The error code is mapped from the message plus stderr, and the text
            // shown is cut to 200 characters.
            if (turnFailure is not null || turn is null)
            {
                var message = turnFailure ?? streamError ?? $"exit {exit}: {proc.StderrTail.Trim()}";
                throw new ProviderException(Id, CodexErrorMapper.Map(message + "\n" + proc.StderrTail),
                    Trim(message));
            }
            yield return new ReplyUpdate(buffer.ToString(), true, steps, turn.Usage, sessionId);
        }
        finally
        {
            _running.TryRemove(proc, out _);
            proc.Dispose();
            // The status is reset to Ready even after a failure or cancellation, once no other
            // ask is still running.
            if (_running.IsEmpty) SetStatus(new ProviderStatus(ProviderState.Ready, Install?.Version));
        }
    }

    public void Dispose()
    {
        // Only kills the processes. Removing and disposing them is left to AskAsync's finally
        // block.
        foreach (var proc in _running.Keys) proc.KillTree();
    }

    private string AskFolder(string chatId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters, dots and spaces become '_', and the result is cut to 64
        // characters. For example, "a.b c" becomes "a_b_c", and a null or empty id uses "default".
        var safe = new string((chatId ?? "").Select(c =>
            Array.IndexOf(invalid, c) >= 0 || c == '.' || c == ' ' ? '_' : c).Take(64).ToArray());
        var folder = Path.Combine(_askRoot, ProviderId, safe.Length == 0 ? "default" : safe);
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static string? Trim(string? text)
        => text is not null && text.Length > 200 ? text[..200] : text;

    private void SetStatus(ProviderStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(this, status);
    }
}
