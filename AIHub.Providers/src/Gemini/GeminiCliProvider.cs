/*
 * Runs the Gemini command-line tool as a chat provider, but only when constructed with allowed set
 * to true; otherwise the status stays Unavailable and AskAsync throws. EnsureReadyAsync looks up
 * the tool and publishes the result through SetStatus, which also raises StatusChanged. AskAsync
 * picks a working folder and starts the tool with arguments from GeminiArgs.Build and the
 * conversation text from GeminiOutputParser.WithHistory. It then reads all stdout, waits for exit,
 * parses the whole output once and yields a single reply.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Text;
using AIHub.Core.Models;
using AIHub.Providers.ClaudeCode;
using AIHub.Providers.Setup;

namespace AIHub.Providers.Gemini;

/// <summary>Google Gemini CLI。</summary>
public sealed class GeminiCliProvider(
    CliLocator locator,
    IProcessRunner runner,
    bool allowed = false,
    string? askFolderRoot = null) : IAiProvider
{
    private CliLocator _locator = locator;
    private IProcessRunner _runner = runner;
    private bool _allowed = allowed;
    /// <summary>
    /// Resolved to a full path once at construction; a null argument falls back to AIHub/ask under
    /// the system temp folder.
    /// </summary>
    private readonly string _askRoot = Path.GetFullPath(askFolderRoot
        ?? Path.Combine(Path.GetTempPath(), "AIHub", "ask"));
    /// <summary>
    /// Starts as Unavailable, so Status reports that until EnsureReadyAsync replaces it.
    /// </summary>
    private ProviderStatus _status = new(
        ProviderState.Error,
        "Google の規約上、Gemini CLI のログインは他社のアプリから使えません。「Gemini（API）」の行を使ってください。");

    public string Id => _locator.Definition.Id;

    public string Name => _locator.Definition.Name;

    public ProviderKind Kind => ProviderKind.Cli;

    public ProviderStatus Status => _status;

    public event EventHandler<ProviderStatus>? StatusChanged;

    public async Task<ProviderStatus> EnsureReadyAsync(CancellationToken ct)
    {
        // When not allowed, the tool is never looked up.
        if (!_allowed)
            return SetStatus(new ProviderStatus(ProviderState.Error,
                "Google の規約上、Gemini CLI のログインは他社のアプリから使えません。「Gemini（API）」の行を使ってください。"));

        var cli = await _locator.LocateAsync(ct);
        return SetStatus(cli is null
            ? new ProviderStatus(ProviderState.Error, "見つかりません",
                ProviderErrorCode.CliNotFound)
            : new ProviderStatus(ProviderState.Ready, cli.Version));
    }

    public Task OpenAppAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Stores the status before raising the event, so handlers that read Status see the new value.
    /// </summary>
    private ProviderStatus SetStatus(ProviderStatus status)
    {
        _status = status;
        StatusChanged?.Invoke(this, status);
        return status;
    }

    public async IAsyncEnumerable<ReplyUpdate> AskAsync(
        AskRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        if (!_allowed)
            throw new ProviderException(Id, ProviderErrorCode.Unknown,
                "Google の規約上、Gemini CLI のログインは他社のアプリから使えません。「Gemini（API）」の行を使ってください。");

        var options = request.Options;
        // A null, empty or whitespace folder selects a fixed gemini-cli subfolder under _askRoot,
        // which is created if absent. The same flag is passed to GeminiArgs.Build. A given folder
        // must already exist or WorkdirInvalid is thrown with the path.
        var ask = string.IsNullOrWhiteSpace(options.WorkingDirectory);
        var cwd = ask
            ? Path.Combine(_askRoot, "gemini-cli")
            : options.WorkingDirectory!;
        if (ask)
            Directory.CreateDirectory(cwd);
        else if (!Directory.Exists(cwd))
            throw new ProviderException(Id, ProviderErrorCode.WorkingDirMissing, cwd);

        // Looked up again on each request, so a tool removed after EnsureReadyAsync still yields
        // AppMissing.
        var cli = await _locator.LocateAsync(ct)
            ?? throw new ProviderException(Id, ProviderErrorCode.CliNotFound);

        IRunningProcess run;
        try
        {
            run = _runner.Start(cli.Path,
                GeminiArgs.Build(options.Permission, ask, options.Model),
                cwd,
                GeminiOutputParser.WithHistory(request.History, request.Prompt, 6));
        }
        catch (Win32Exception)
        {
            throw new ProviderException(Id, ProviderErrorCode.CliNotFound);
        }

        using (run)
        {
            // Cancellation kills the whole process tree; disposing the registration at the end of
            // the block detaches it.
            using var reg = ct.Register(run.KillTree);
            var output = new StringBuilder();
            // Every stdout line is collected before parsing, so nothing reaches the caller until
            // the process ends.
            await foreach (var line in run.StdoutLines(ct))
            {
                output.AppendLine(line);
            }

            var exitCode = await run.WaitForExitAsync(ct);
            var parsed = GeminiOutputParser.Parse(output.ToString());
            // A nonzero exit still counts as success if the parser found text. The error message
            // prefers the parsed error, then the trimmed stderr tail, and is cut to 200
            // characters, so a 350-character message keeps only its first 200.
            if (parsed.Error is not null ||
                (exitCode != 0 && parsed.Text.Length == 0))
            {
                var message = parsed.Error ?? run.StderrTail.Trim();
                throw new ProviderException(
                    Id,
                    ProviderErrorCode.Unknown,
                    message.Length > 200 ? message[..200] : message);
            }

            // One update carries the full text, the flag true, no work steps and the parsed usage.
            yield return new ReplyUpdate(parsed.Text, true,
                Array.Empty<WorkStep>(), parsed.Usage, null);
        }
    }
}
