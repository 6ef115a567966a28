/*
 * Drives a locally installed command-line assistant as an AI provider. It finds the install, opens
 * the install page or a login console, and runs prompts as child processes in a project folder.
 * AskAsync starts a process, parses each stdout line into events and yields growing reply
 * snapshots, ending with a final update or a ProviderException classified from the output. Every
 * started process is tracked in _running so Dispose can kill those still active. Status changes go
 * through SetStatus, which raises StatusChanged.
 */
using System.Runtime.CompilerServices;
using System.Text;
using AIHub.Core.Models;

namespace AIHub.Providers.ClaudeCode;

public sealed class ClaudeCodeProvider : IAiProvider, IDisposable
{
    private Setup.CliLocator _locator;
    private IProcessRunner _runner;
    private readonly Action<string> _openUrl;
    private readonly Action<string> _openLoginConsole;
    /// <summary>
    /// Used as a concurrent set of live processes, so parallel AskAsync calls and Dispose can share
    /// it; the byte value only fills the slot.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<IRunningProcess, byte> _running = new();
    private ProviderStatus _status = new(ProviderState.NeedsSetup, null, null);

    public ClaudeCodeProvider(
        Setup.CliLocator locator,
        IProcessRunner runner,
        Action<string> openUrl,
        Action<string> openLoginConsole)
    {
        _locator = locator;
        _runner = runner;
        _openUrl = openUrl;
        _openLoginConsole = openLoginConsole;
    }

    public string Id => _locator.Definition.Id;
    public string Name => _locator.Definition.Name;
    public ProviderKind Kind => ProviderKind.Cli;
    public ProviderStatus Status => _status;
    public Setup.CliInstall? Install { get; private set; }

    public event EventHandler<ProviderStatus>? StatusChanged;

    /// <summary>
    /// Locates the install again on each call and records it in Install. A missing install becomes
    /// an Error status rather than an exception.
    /// </summary>
    public async Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct)
    {
        Install = await _locator.LocateAsync(ct);
        SetStatus(Install is null
            ? new ProviderStatus(ProviderState.Error, "見つかりません", ProviderErrorCode.CliNotFound)
            : new ProviderStatus(ProviderState.Ready, Install.Version, null));
        return _status;
    }

    public Task OpenAppAsync(CancellationToken ct)
    {
        var url = _locator.Definition.InstallUrl;
        if (url is not null) _openUrl(url);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Locates afresh instead of reading Install, so it works before EnsureReadyAsync has run; it
    /// throws NotInstalled when nothing is found.
    /// </summary>
    public async Task LoginAsync(CancellationToken ct)
    {
        var install = await _locator.LocateAsync(ct);
        if (install is null) throw new ProviderException(Id, ProviderErrorCode.CliNotFound);
        _openLoginConsole(install.Path);
    }

    /// <summary>
    /// Kills the trees of requests still running but does not remove them, because AskAsync's
    /// finally block does that.
    /// </summary>
    public void Dispose()
    {
        foreach (var process in _running.Keys) process.KillTree();
    }

    /// <summary>
    /// Login hints are checked first, so output that mentions both "/login" and "permission" yields
    /// NotAuthenticated. Permission text only counts for ReadOnly runs, and only the Unknown case
    /// trims its detail.
    /// </summary>
    private ProviderException Failure(string output, CodePermission permission, string? detail)
    {
        if (Contains(output, "not logged in") || Contains(output, "/login") || Contains(output, "authenticat"))
            return new ProviderException(Id, ProviderErrorCode.CliNotLoggedIn, detail);

        if (permission == CodePermission.ReadOnly && Contains(output, "permission"))
            return new ProviderException(Id, ProviderErrorCode.PermissionDenied, detail);

        return new ProviderException(Id, ProviderErrorCode.Unknown,
            Trim(detail));
    }

    private static bool Contains(string text, string part) =>
        text.Contains(part, StringComparison.OrdinalIgnoreCase);

    private static string? Trim(string? text)
    {
        const int limit = 200;
        // A 250-character detail keeps its first 200 characters; null and shorter text pass
        // through unchanged.
        return text is not null && text.Length > limit ? text[..limit] : text;
    }

    private void SetStatus(ProviderStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(this, status);
    }

    public async IAsyncEnumerable<ReplyUpdate> AskAsync(
        AskRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        var workingDirectory = request.Options.WorkingDirectory;
        // Because this is an async iterator, these checks run on the first MoveNextAsync, not when
        // AskAsync is called.
        if (string.IsNullOrWhiteSpace(workingDirectory) || !Directory.Exists(workingDirectory))
            throw new ProviderException(Id, ProviderErrorCode.WorkingDirMissing, workingDirectory);

        Setup.CliInstall? resolved = await _locator.LocateAsync(ct);
        if (resolved is null) throw new ProviderException(Id, ProviderErrorCode.CliNotFound);
        // Stored so the Ready status in the finally block reports this run's version.
        Install = resolved;

        var args = ClaudeCodeArgs.Build(request.Options);
        var process = _runner.Start(resolved.Path, args, workingDirectory, request.Prompt);
        _running[process] = 0;
        SetStatus(new ProviderStatus(ProviderState.Busy, null, null));

        try
        {
            // Cancellation kills the process tree, which ends the stdout read and the exit wait.
            using var registration = ct.Register(process.KillTree);
            var builder = new StringBuilder();
            var steps = new List<WorkStep>();
            // Starts as the resume id, so updates before any session-start event still carry it.
            var sessionId = request.Options.ResumeSessionId;
            CliResult? result = null;

            await foreach (var line in process.StdoutLines(ct))
            {
                foreach (var ev in StreamJsonParser.Parse(line, workingDirectory))
                {
                    switch (ev)
                    {
                        case CliSessionStarted s:
                            sessionId = s.SessionId;
                            break;
                        case CliTextDelta d:
                            builder.Append(d.Text);
                            // Each update holds the full text so far and a copy of the steps, so a
                            // consumer can replace its view, and later steps never change an
                            // earlier snapshot.
                            yield return new ReplyUpdate(builder.ToString(), false, steps.ToList(), null, sessionId);
                            break;
                        case CliStep st:
                            steps.Add(st.Step);
                            yield return new ReplyUpdate(builder.ToString(), false, steps.ToList(), null, sessionId);
                            break;
                        case CliResult r:
                            result = r;
                            break;
                    }
                }
            }

            var exitCode = await process.WaitForExitAsync(ct);

            // With no result event, the failure is classified from stderr alone, and the detail
            // reads like "exit 1: <stderr>".
            if (result is null)
                throw Failure(process.StderrTail, request.Options.Permission,
                    $"exit {exitCode}: {process.StderrTail.Trim()}");

            // Stderr joins the text used for classification, but the detail keeps only the result
            // text.
            if (result.IsError)
                throw Failure(result.Text + "\n" + process.StderrTail, request.Options.Permission, result.Text);

            // Falls back to the streamed deltas when the result carries no text.
            var text = string.IsNullOrEmpty(result.Text) ? builder.ToString() : result.Text;
            yield return new ReplyUpdate(text, true, steps, result.Usage, result.SessionId ?? sessionId);
        }
        finally
        {
            // Also runs when the consumer stops enumerating early, so the process is always
            // released and the status returns to Ready even after a failure, once no other
            // request is still running.
            _running.TryRemove(process, out _);
            process.Dispose();
            if (_running.IsEmpty) SetStatus(new ProviderStatus(ProviderState.Ready, Install?.Version, null));
        }
    }
}
