/*
 * Builds and caches one provider object per catalog entry of the command-line, API or browser-plan
 * kinds, and rebuilds the list of detected local model servers on each refresh. RefreshAsync is
 * the main path: it creates any missing instances, asks every instance to check its readiness,
 * detects local servers and publishes a view of each row. The view, model-listing, sign-in and
 * install methods read the shared dictionaries under one lock and load settings fresh on each
 * call. Until the first refresh has run, lookups fall back to the catalog, so rows appear with a
 * default "requires install" state.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AIHub.Core;
using AIHub.Core.Bridge;
using AIHub.Core.Catalog;
using AIHub.Core.Models;
using AIHub.Core.Settings;
using AIHub.Providers.Api;
using AIHub.Providers.ChatGptPlan;
using AIHub.Providers.ClaudeCode;
using AIHub.Providers.Codex;
using AIHub.Providers.CodexAppServer;
using AIHub.Providers.Gemini;
using AIHub.Providers.Local;
using AIHub.Providers.Setup;

namespace AIHub.Providers;

/// <summary>
/// Assembles providers from the catalog and publishes their status. Provider instances are created
/// once and reused. Thread-safe.
/// </summary>
public sealed class ProviderRegistry : IProviderRegistryAdmin, IDisposable
{
    /// <summary>
    /// Colour for every local server row, since local servers have no catalog entry to supply one.
    /// </summary>
    private const string LocalColor = "#64748B";

    /// <summary>
    /// Supplies settings, secrets, catalog, HTTP, process and event hooks; every external effect
    /// goes through it.
    /// </summary>
    private ProviderRegistryDeps _deps;

    /// <summary>
    /// Lets only one RefreshAsync run at a time; a second caller waits until the first finishes.
    /// </summary>
    private readonly SemaphoreSlim _refresh = new(1, 1);

    /// <summary>
    /// Guards _instances, _models, _definitions and _local; hold it only for short reads and
    /// writes, never across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Entries are only added, by RefreshAsync, so an instance keeps its state and event
    /// subscription across refreshes.
    /// </summary>
    private readonly Dictionary<string, IAiProvider> _instances = new(StringComparer.Ordinal);
    /// <summary>
    /// Ordered model lists cached by Remember and read by ViewOf in place of the definition's
    /// preferred list.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _models = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced as a whole on each refresh; empty until the first one.
    /// </summary>
    private IReadOnlyList<ProviderDefinition> _definitions = Array.Empty<ProviderDefinition>();
    /// <summary>
    /// Rebuilt on each refresh from the servers that answered detection.
    /// </summary>
    private IReadOnlyList<LocalProvider> _local = Array.Empty<LocalProvider>();

    public ProviderRegistry(ProviderRegistryDeps deps)
    {
        _deps = deps;
    }

    /// <summary>Providers that are switched on: created providers and detected local servers.</summary>
    public IReadOnlyList<IAiProvider> All
    {
        get
        {
            // Settings are loaded outside the lock; EnabledOf then decides per id, and local
            // servers count as on unless settings say otherwise.
            var settings = _deps.Settings.Load();
            lock (_gate)
            {
                return _instances.Values.Concat(_local)
                    .Where(p => EnabledOf(settings, p.Id))
                    .ToList();
            }
        }
    }

    /// <summary>ClaudeCode's executable. Null when ClaudeCode was not found.</summary>
    public string? ClaudeCodePath
    {
        // Null before the first refresh and when the provider has no located install.
        get { lock (_gate) { return _instances.Values.OfType<ClaudeCodeProvider>().FirstOrDefault()?.Install?.Path; } }
    }

    /// <summary>
    /// Goes through All, so a switched-off provider is not found and each call reloads settings.
    /// </summary>
    public IAiProvider? Get(string id) => All.FirstOrDefault(p => p.Id == id);

    // ---------------------------------------------------------------- refresh

    /// <summary>Re-detects providers and local servers and publishes provider.status for each.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        await _refresh.WaitAsync(ct);
        try
        {
            // Catalog and settings are read once, so one refresh works from a single snapshot of
            // each.
            var catalog = _deps.Catalog();
            var settings = _deps.Settings.Load();

            var created = new List<IAiProvider>();
            lock (_gate)
            {
                _definitions = catalog.Providers
                    .Where(p => p.Kind is ProviderKind.Cli or ProviderKind.Api or ProviderKind.Plan).ToList();

                foreach (var def in _definitions)
                {
                    // Existing instances are kept; only ids not yet seen get a new object.
                    if (_instances.ContainsKey(def.Id)) continue;

                    IAiProvider instance = def.Kind == ProviderKind.Api
                        ? new ApiProvider(def, _deps.Secrets, _deps.ApiClients)
                        : CreateCli(def);
                    _instances[def.Id] = instance;
                    created.Add(instance);
                }
            }

            // Subscribed outside the lock and only for new instances, so each provider has exactly
            // one handler no matter how many refreshes run.
            foreach (var provider in created)
                provider.StatusChanged += (_, _) => PublishStatus(provider.Id);

            IReadOnlyList<IAiProvider> providers;
            lock (_gate) { providers = _instances.Values.ToList(); }

            // Every instance, old or new, re-checks readiness in parallel; if any of them throws,
            // WhenAll rethrows and the local detection and publishing below are skipped.
            await Task.WhenAll(providers.Select(p => p.EnsureReadyAsync(ct)));

            // Catalog servers plus user-added base URLs, each turned into a definition with a
            // stable id by CustomServer.
            var servers = catalog.LocalServers
                .Concat(settings.CustomLocalServers.Select(CustomServer)).ToList();

            var detected = await new LocalLlmDetector(_deps.Http, servers).DetectAsync(ct);

            lock (_gate)
            {
                // Servers still present keep their previous LocalProvider object, so a server seen
                // on two refreshes is the same instance; the freshly built one is dropped.
                var old = _local.ToDictionary(p => p.Id);

                _local = detected
                    .Select(m => new LocalProvider(m, _deps.Http))
                    .Select(p => old.TryGetValue(p.Id, out var previous) ? previous : p)
                    .ToList();
            }

            foreach (var view in Views())
                _deps.Events.Publish(HubEventNames.ProviderStatus, view);
        }
        finally
        {
            _refresh.Release();
        }
    }

    // ---------------------------------------------------------------- views

    public IReadOnlyList<ProviderView> Views()
    {
        // Catalog rows come first, then local servers, in the order held.
        List<string> ids;
        lock (_gate)
            ids = _definitions.Select(d => d.Id).Concat(_local.Select(l => l.Id)).ToList();

        if (ids.Count == 0)
        {
            // Before the first refresh, fall back to the catalog's providers.
            ids = _deps.Catalog().Providers
                .Where(p => p.Kind is ProviderKind.Cli or ProviderKind.Api or ProviderKind.Plan)
                .Select(p => p.Id).ToList();
        }

        // Ids that have no instance yet get the default RequiresInstall status inside ViewOf.
        return ids.Select(ViewOf).ToList();
    }

    public ProviderView ViewOf(string id)
    {
        var settings = _deps.Settings.Load();
        var stored = settings.ForProvider(id);

        LocalProvider? local;
        IAiProvider? instance;
        IReadOnlyList<string>? models;
        lock (_gate)
        {
            local = _local.FirstOrDefault(l => l.Id == id);
            _instances.TryGetValue(id, out instance);
            _models.TryGetValue(id, out models);
        }

        // Local servers are checked first; their single model doubles as the current model and the
        // source of the initials.
        if (local != null)
        {
            return new ProviderView(
                id, local.Name, Initials(local.Model.Model), LocalColor, "local",
                stored.Enabled, StateOf(local.Status), local.Status.Detail,
                Model: local.Model.Model, Models: new[] { local.Model.Model }, Key: null, Cli: null,
                WorkingDir: stored.WorkingDirectory, Permission: Camel(stored.Permission.ToString()));
        }

        // An id that is neither a local server nor a usable catalog definition is rejected with
        // badArgs.
        var def = Definition(id) ?? throw new HubException("badArgs", $"{id} は使えません。");
        var status = instance?.Status ?? new ProviderStatus(ProviderState.NeedsSetup);
        var enabled = EnabledOf(settings, id);

        if (def.Kind == ProviderKind.Plan)
        {
            // Ready is false when sign-in is missing, true when Ready or Busy, and null (unknown)
            // otherwise.
            var ready = status.Error == ProviderErrorCode.CliNotLoggedIn
                ? false
                : status.State is ProviderState.Ready or ProviderState.Busy ? true : (bool?)null;

            // No setup block while the plan has not been checked yet.
            var setup = instance == null ? null
                : new SetupView(Installed: true, LoggedIn: ready, Version: null, CanInstall: false);

            return new ProviderView(
                id, def.Name, def.Initials, def.Color, "plan", enabled,
                StateOf(status), status.Detail, stored.Model ?? def.DefaultModel, models ?? def.PreferredModels,
                null, null, stored.WorkingDirectory, Camel(stored.Permission.ToString()), Setup: setup, Note: def.Note);
        }

        if (def.Kind == ProviderKind.Api)
        {
            // Only whether a key is set and its last four characters reach the view, never the key
            // itself.
            var key = _deps.Secrets.Describe(id);

            return new ProviderView(
                id, def.Name, def.Initials, def.Color, "api", enabled,
                StateOf(status), status.Detail, stored.Model ?? def.DefaultModel, models ?? def.PreferredModels,
                new KeyView(key.IsSet, key.Last4), null, stored.WorkingDirectory, Camel(stored.Permission.ToString()), Note: def.Note);
        }

        var install = (instance as ClaudeCodeProvider)?.Install;
        // Installed is false only for the Missing error; unlike the plan, only Ready, not Busy,
        // counts as ready. ManagedInstall marks the two ids InstallAsync can install.
        // No setup block before the first check.
        var cliSetup = instance == null ? null
            : new SetupView(
                Installed: status.Error != ProviderErrorCode.CliNotFound,
                LoggedIn: status.Error == ProviderErrorCode.CliNotLoggedIn ? false
                    : status.State == ProviderState.Ready ? true : (bool?)null,
                Version: install?.Version,
                CanInstall: id is "claude-code" or "codex");

        // The CLI view shows the stored model with no default; the permission enum name is
        // camel-cased, as with states.
        return new ProviderView(
            id, def.Name, def.Initials, def.Color, "cli", enabled,
            StateOf(status), status.Detail, stored.Model, models ?? def.PreferredModels,
            Key: null, Cli: install != null ? new CliView(install.Path, install.Version) : null,
            WorkingDir: stored.WorkingDirectory,
            Permission: Camel(stored.Permission.ToString()),
            Setup: cliSetup, Note: def.Note);
    }

    // ---------------------------------------------------------------- actions

    /// <summary>Checks an API key against the provider's models listing, without saving it. Returns the provider's models.</summary>
    public async Task<IReadOnlyList<string>> ValidateKeyAsync(string providerId, string key, CancellationToken ct)
    {
        // Throws badArgs before any request if the id is not an API provider.
        var def = ApiDefinition(providerId);

        var models = await new KeyValidator(_deps.ApiClients).ValidateAsync(def, key, ct);

        // The key is only checked; the resulting list is ordered and cached so the next view shows
        // it.
        return Remember(def, models);
    }

    /// <summary>Models a provider offers. Local servers and preferred ids are instant; an API account's list costs a request.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync(string providerId, CancellationToken ct)
    {
        LocalProvider? local;
        lock (_gate) { local = _local.FirstOrDefault(l => l.Id == providerId); }
        // A local server lists just the model it was detected with.
        if (local != null) return new[] { local.Model.Model };

        var def = Definition(providerId) ?? throw new HubException("badArgs", $"{providerId} は使えません。");

        // These kinds return the definition's list as is, with no request and nothing cached.
        if (def.Kind is ProviderKind.Cli or ProviderKind.Plan) return def.PreferredModels;

        // Listing an API account needs a saved key; ValidateKeyAsync is the path for one not yet
        // saved.
        var key = _deps.Secrets.GetKey(providerId) ?? throw new HubException("badArgs", "API キーが未設定です。");

        return Remember(def, await _deps.ApiClients(def, key).ListModelsAsync(ct));
    }

    public bool TryStartOllama()
    {
        var server = _deps.Catalog().LocalServers.FirstOrDefault(s => s.Id == "ollama");
        // False when the catalog has no server with this id; otherwise the launcher's own result.
        return server != null && new OllamaLauncher(server, _deps.FileExists, _deps.StartProcess).TryStart();
    }

    /// <summary>The provider's page for <paramref name="which"/> ("key", "billing", "install"), or null.</summary>
    public string? SiteUrl(string providerId, string which)
    {
        // An unknown provider or an unknown page name both give null.
        var def = Definition(providerId);

        return which switch
        {
            "key" => def?.KeyUrl,
            "billing" => def?.BillingUrl,
            "install" => def?.InstallUrl,
            _ => null,
        };
    }

    /// <summary>Signs a provider in: the plan in its browser, the others by their own login or a login console.</summary>
    public async Task LoginAsync(string providerId, CancellationToken ct)
    {
        var def = Definition(providerId);
        if (def == null || def.Kind is not (ProviderKind.Cli or ProviderKind.Plan))
            throw new HubException("badArgs", "ログインはコマンド版とプランの行だけです。");

        IAiProvider? provider;
        lock (_gate) { _instances.TryGetValue(providerId, out provider); }

        // Dispatch is by the instance's type; before the first refresh there is no instance and
        // the final branch throws.
        if (provider is ChatGptPlanProvider chatGpt)
        {
            // Plan sign-in failures surface as signInFailed with the plan's message.
            try { await chatGpt.SignInAsync(ct); }
            catch (PlanAuthException e) { throw new HubException("signInFailed", e.Message); }

            // Signing in switches the plan on.
            _deps.Settings.Update(s => s with
            {
                Providers = new Dictionary<string, ProviderSettings>(s.Providers)
                {
                    [providerId] = s.ForProvider(providerId) with { Enabled = true },
                },
            });
        }
        else if (provider is CodexAppProvider app)
        {
            await app.LoginAsync(ct);
        }
        else if (provider is ClaudeCodeProvider claude)
        {
            await claude.LoginAsync(ct);
        }
        else if (provider is CodexProvider)
        {
            // Codex signs in through a console running its located executable; Missing is thrown
            // when none is found.
            var install = await CliLocatorOf(def).LocateAsync(ct);
            if (install == null) throw new ProviderException(providerId, ProviderErrorCode.CliNotFound);

            _deps.OpenLoginConsole(install.Path);
        }
        else
        {
            throw new HubException("badArgs", def.Note ?? "この AI ではログインできません。");
        }

        // Re-checks readiness so the provider's status follows the sign-in.
        if (provider != null) await provider.EnsureReadyAsync(ct);
    }

    /// <summary>Installs ClaudeCode or Codex and shows the installer window.</summary>
    public Task InstallAsync(string providerId, CancellationToken ct)
    {
        // The default runner opens the command in its own shell window and lets go of the process
        // at once, so the returned task completes without waiting for the install.
        var run = _deps.RunVisible ?? ((file, args) =>
        {
            var startInfo = new ProcessStartInfo(file, args) { UseShellExecute = true };
            Process.Start(startInfo)?.Dispose();
        });

        if (!OperatingSystem.IsWindows())
        {
            // Every non-Windows system takes this path.
            InstallOnLinux(providerId, run);
            return Task.CompletedTask;
        }

        if (providerId == "claude-code")
        {
            run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"irm https://claude.ai/install.ps1 | iex\"");
            return Task.CompletedTask;
        }

        // With npm on PATH, Codex is installed with it; otherwise Node.js is installed first and
        // npm is called from its default folder. /k keeps the window open so output stays visible.
        string command = providerId switch
        {
            "codex" => CandidatePaths.Resolve(new[] { "PATH:npm" }, _deps.FileExists, Environment.GetEnvironmentVariable("PATH")) is { } npm
                ? $"\"{npm}\" install -g @openai/codex"
                : "winget install -e --id OpenJS.NodeJS.LTS && \"%ProgramFiles%\\nodejs\\npm.cmd\" install -g @openai/codex",
            _ => throw new HubException("badArgs", "この AI はハブから入れられません。"),
        };

        run("cmd.exe", $"/k {command}");
        return Task.CompletedTask;
    }

    private void InstallOnLinux(string providerId, Action<string, string> run)
    {
        switch (providerId)
        {
            case "claude-code":
                run("bash", "-c \"curl -fsSL https://claude.ai/install.sh | bash\"");
                return;

            case "codex":
                // Without npm this shows a message in the shell instead of throwing, so the call
                // still succeeds.
                var npm = CandidatePaths.Resolve(new[] { "PATH:npm" }, _deps.FileExists, Environment.GetEnvironmentVariable("PATH"));
                run("bash", npm is not null
                    ? $"-c \"'{npm}' install -g @openai/codex\""
                    : "-c \"echo 'npm が見つかりません。Node.js（https://nodejs.org/）を入れてから、もう一度お試しください。'\"");
                return;

            default:
                throw new HubException("badArgs", "この AI はハブから入れられません。");
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Only created instances are disposed; the LocalProvider objects in _local are not
            // touched.
            foreach (var disposable in _instances.Values.OfType<IDisposable>())
                disposable.Dispose();
        }

        // A RefreshAsync after this fails when it waits on the disposed semaphore.
        _refresh.Dispose();
    }

    // ---------------------------------------------------------------- internals

    private IAiProvider CreateCli(ProviderDefinition def)
    {
        // Browser entries become the plan provider; any command-line id not matched below becomes
        // a ClaudeCodeProvider that uses _deps.Locator rather than CliLocatorOf.
        return def.Kind == ProviderKind.Plan
            ? new ChatGptPlanProvider(def, _deps.Secrets, _deps.Http, _deps.OpenUrl)
            : def.Id switch
            {
                "codex" => new CodexProvider(CliLocatorOf(def), _deps.Runner, _deps.OpenUrl),
                "codex-app" => new CodexAppProvider(CliLocatorOf(def), new ProcessAppServerLauncher(), _deps.OpenUrl, null, null, "0.1.0"),
                "gemini-cli" => new GeminiCliProvider(CliLocatorOf(def), _deps.Runner),
                _ => new ClaudeCodeProvider(_deps.Locator(def), _deps.Runner, _deps.OpenUrl, _deps.OpenLoginConsole),
            };
    }

    /// <summary>
    /// A locator supplied in the deps replaces the one for the current machine.
    /// </summary>
    private CliLocator CliLocatorOf(ProviderDefinition def) => (_deps.CliLocatorFor ?? CliLocator.ForCurrentMachine)(def);

    private bool EnabledOf(HubSettings settings, string id)
    {
        // A stored setting wins; otherwise the definition's default applies, and ids without a
        // definition, such as local servers, count as on.
        return settings.Providers.TryGetValue(id, out var stored)
            ? stored.Enabled
            : Definition(id)?.EnabledByDefault ?? true;
    }

    private static LocalServerDefinition CustomServer(string baseUrl)
    {
        // The URL is lower-cased before hashing, so the same URL typed with different case gets
        // the same id and keeps its instance across refreshes.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(baseUrl.ToLowerInvariant()));
        var id = "custom-" + Convert.ToHexStringLower(bytes)[..8];
        var host = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Authority : baseUrl;

        return new LocalServerDefinition(id, host, baseUrl, Array.Empty<string>());
    }

    /// <summary>Preferred ids first, then the rest in ordinal order. Cached for the provider's view.</summary>
    private IReadOnlyList<string> Remember(ProviderDefinition def, IReadOnlyList<string> models)
    {
        // For example, preferred [a, b] and models [c, b, x] give [b], then [c, x] sorted, so [b,
        // c, x]; Except also drops duplicate ids.
        var preferred = def.PreferredModels.Where(models.Contains).ToList();
        var ordered = preferred.Concat(models.Except(preferred).Order(StringComparer.Ordinal)).ToList();

        lock (_gate) { _models[def.Id] = ordered; }

        return ordered;
    }

    private ProviderDefinition ApiDefinition(string id)
    {
        var def = Definition(id);
        // Covers both an unknown id and a known one of another kind.
        if (def?.Kind != ProviderKind.Api)
            throw new HubException("badArgs", $"{id} は API の AI ではありません。");

        return def;
    }

    private ProviderDefinition? Definition(string id)
    {
        lock (_gate)
        {
            // Current definitions are tried first; the catalog fallback below lets lookups work
            // before the first refresh.
            if (_definitions.FirstOrDefault(d => d.Id == id) is { } fetched) return fetched;
        }

        return _deps.Catalog().Providers.FirstOrDefault(d => d.Id == id && d.Kind is ProviderKind.Cli or ProviderKind.Api or ProviderKind.Plan);
    }

    /// <summary>A provider changed state on its own. Publish, best effort.</summary>
    private void PublishStatus(string id)
    {
        // ViewOf throws HubException for ids it cannot resolve; such events are dropped so a
        // provider's own event cannot fail.
        try { _deps.Events.Publish(HubEventNames.ProviderStatus, ViewOf(id)); } catch (HubException) { }
    }

    private static string StateOf(ProviderStatus status) => Camel(status.State.ToString());

    /// <summary>
    /// For example "RequiresInstall" becomes "requiresInstall".
    /// </summary>
    private static string Camel(string name) => JsonNamingPolicy.CamelCase.ConvertName(name);

    private static string Initials(string model)
    {
        // Takes the first two letters or digits and upper-cases the first, so "llama3" gives "Ll";
        // a name with none gives "L".
        var letters = new string(model.Where(char.IsLetterOrDigit).Take(2).ToArray());
        return letters.Length == 0 ? "L" : char.ToUpperInvariant(letters[0]) + letters[1..];
    }
}
