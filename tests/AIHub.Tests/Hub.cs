/*
 * The hub as MainWindow joins it, on a temp folder: real settings, secrets, chat store, provider
 * registry and chat service behind a BridgeDispatcher with HubCommands and WebCommands registered.
 * Only the shell parts (channel, dialogs, updates, web panels) are faked. Call sends a JSON-RPC
 * request the way the page does and returns the reply's result or throws its error.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using AIHub.Core;
using AIHub.Core.Bridge;
using AIHub.Core.Catalog;
using AIHub.Core.Chats;
using AIHub.Core.Settings;
using AIHub.Core.Web;
using AIHub.Providers;
using AIHub.Providers.Api;
using AIHub.Providers.ClaudeCode;
using AIHub.Providers.Http;
using Xunit;

namespace AIHub.Tests;

/// <summary>
/// Code holds the error code from the reply, which Refused returns. The message also carries what
/// the dispatcher logged, to help when a test fails.
/// </summary>
public sealed class HubError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

public sealed class Hub : IDisposable
{
    /// <summary>
    /// Each Hub works in its own new temp folder; Dispose deletes it.
    /// </summary>
    public readonly AppPaths Paths = new(Directory.CreateTempSubdirectory("aihub").FullName);
    public readonly SettingsStore Settings;
    public readonly SecretStore Secrets;
    public readonly ChatStore Chats;
    public readonly ProviderRegistry Registry;
    /// <summary>
    /// Notifications, meaning messages with no id, queue here. Event scans the queue but never
    /// removes entries.
    /// </summary>
    public readonly ConcurrentQueue<(string Name, JsonElement Data)> Events = new();
    /// <summary>
    /// Every url, login console, started process and visible run the code asks for is added here,
    /// in order. Tests tell them apart by the prefixes console:, start: and run:.
    /// </summary>
    public readonly List<string> Opened = [];
    public readonly List<(string Name, object? Arg)> Panels = [];
    /// <summary>
    /// These are the answers the dialogs give; null acts as a cancelled dialog.
    /// </summary>
    public string? PickedFolder, PickedImage;
    public bool UpdateApplied;
    /// <summary>
    /// Maps each request id to the reply that OnSent completes.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _waiting = new();
    private readonly Channel _channel = new();
    /// <summary>
    /// Errors the dispatcher logs are gathered so HubError messages can include them.
    /// </summary>
    private readonly ConcurrentQueue<string> _logged = new();
    private int _seq;

    public Hub(Func<Catalog>? catalog = null)
    {
        Paths.EnsureCreated();
        Settings = new SettingsStore(Paths);
        Secrets = new SecretStore(Paths, new FileKeySecretCipher(Paths.KeyFile));
        // The history switch is read from settings on every call. This is why a settings.set patch
        // takes effect at once.
        Chats = new ChatStore(Paths.DatabaseFile, () => Settings.Load().RecordHistory, TimeProvider.System);
        // Everything the dispatcher sends goes through OnSent. That covers replies to Call and
        // notifications for Event.
        _channel.Sent += OnSent;
        var dispatcher = new BridgeDispatcher(_channel, (name, e) => _logged.Enqueue($"{name}: {e}"), (_, _, _) => { });
        var dialogs = new Dialogs(this);
        var http = HttpClients.Create();
        // The dispatcher is passed where IHubEvents goes, so provider events reach OnSent as
        // notifications. StartProcess and RunVisible only record into Opened, with start: and run:
        // prefixes.
        Registry = new ProviderRegistry(new ProviderRegistryDeps(
            catalog ?? CatalogLoader.LoadBundled, Settings, Secrets, http, dispatcher, ApiClientFactory.Create(http),
            ClaudeCodeLocator.ForCurrentMachine, new ProcessRunner(null), dialogs.OpenUrl, dialogs.OpenLoginConsole,
            File.Exists, path => Opened.Add("start:" + path), RunVisible: (file, args) => Opened.Add($"run:{file} {args}")));
        // The chat service needs the registry and the dispatcher, so it is built before the
        // commands that use it are registered.
        var chatService = new ChatService(Chats, Registry, dispatcher, TimeProvider.System);
        HubCommands.RegisterAll(dispatcher, new HubServices(Settings, Secrets, Chats, chatService, Registry, dialogs, Paths, new Updates(this)));
        WebCommands.RegisterAll(dispatcher, Settings, Chats, new PanelHost(this));
    }

    public async Task<JsonElement> Call(string method, object? args = null)
    {
        // Ids come from Interlocked.Increment, so calls made at the same time never share an id.
        var id = Interlocked.Increment(ref _seq);
        // RunContinuationsAsynchronously keeps the awaiting test from running inline inside
        // OnSent's SetResult call.
        var reply = _waiting[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A call with no arguments still sends an empty params object.
        _channel.Raise(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = args ?? new { } }));
        // A reply that never arrives ends the test with a TimeoutException after 60 seconds.
        var r = await reply.Task.WaitAsync(TimeSpan.FromSeconds(60));
        if (r.TryGetProperty("error", out var e))
            throw new HubError(e.GetProperty("code").GetString()!, e.GetProperty("message").GetString() + string.Join("\n", _logged));
        return r.GetProperty("result");
    }

    /// <summary>Calls and returns the error code the reply refuses with.</summary>
    public async Task<string> Refused(string method, object? args = null) =>
        (await Assert.ThrowsAsync<HubError>(() => Call(method, args))).Code;

    /// <summary>Waits for an event with this name whose data passes the check.</summary>
    public async Task<JsonElement> Event(string name, Func<JsonElement, bool>? check = null)
    {
        // Event checks the whole queue every 20 ms for up to 60 seconds. An event raised before
        // the call also counts, and the same event can satisfy several waits.
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            foreach (var e in Events)
                if (e.Name == name && (check?.Invoke(e.Data) ?? true)) return e.Data;
            await Task.Delay(20);
        }
        throw new TimeoutException(name);
    }

    public void Dispose()
    {
        // The chat store is closed before the folder is deleted. An IOException from the delete is
        // swallowed so Dispose does not throw.
        Chats.Dispose();
        try { Directory.Delete(Paths.LocalRoot, true); } catch (IOException) { }
    }

    private void OnSent(string json)
    {
        // A message with an id is a reply and completes its waiting call; an id nobody waits for
        // is dropped. Anything else is a notification, and its params are cloned so the element
        // outlives this parsed document.
        var e = JsonDocument.Parse(json).RootElement;
        if (e.TryGetProperty("id", out var id)) { if (_waiting.TryRemove(id.GetInt32(), out var t)) t.SetResult(e); }
        else Events.Enqueue((e.GetProperty("method").GetString()!, e.GetProperty("params").Clone()));
    }

    /// <summary>
    /// Raise plays the page sending a request. Send is where the dispatcher writes its answers and
    /// events.
    /// </summary>
    private sealed class Channel : IUiChannel
    {
        public event Action<string>? Received;
        public event Action<string>? Sent;
        public void Raise(string json) => Received?.Invoke(json);
        public void Send(string json) => Sent?.Invoke(json);
    }

    /// <summary>
    /// Picks return whatever the test set. Logins are recorded with a console: prefix so they can
    /// be told apart from opened urls.
    /// </summary>
    private sealed class Dialogs(Hub hub) : IDialogs
    {
        public Task<string?> PickFolderAsync() => Task.FromResult(hub.PickedFolder);
        public Task<string?> PickImageAsync() => Task.FromResult(hub.PickedImage);
        public void OpenUrl(string url) => hub.Opened.Add(url);
        public void OpenLoginConsole(string claudePath) => hub.Opened.Add("console:" + claudePath);
    }

    /// <summary>
    /// ApplyAppUpdate always answers true and sets UpdateApplied.
    /// </summary>
    private sealed class Updates(Hub hub) : IUpdatesFacade
    {
        public UpdatesView Current { get; } = new("1.0.0", null, "upToDate", null);
        public Task<UpdatesView> CheckNowAsync() => Task.FromResult(Current);
        public bool ApplyAppUpdate() => hub.UpdateApplied = true;
    }

    /// <summary>
    /// Every host call is recorded with its argument, in the order the web commands make them.
    /// </summary>
    private sealed class PanelHost(Hub hub) : IWebPanelHost
    {
        public void Navigate(string id, string url) => hub.Panels.Add(("navigate:" + id, url));
        public void Reload(string id) => hub.Panels.Add(("reload", id));
        public void Back(string id) => hub.Panels.Add(("back", id));
        public void SetLayout(IReadOnlyList<PanelRect> panels) => hub.Panels.Add(("layout", panels));
        public void CopyToClipboard(string text) => hub.Panels.Add(("copy", text));
        public Task<bool> OpenExternalAsync(string id, string url) { hub.Panels.Add(("external:" + id, url)); return Task.FromResult(true); }
    }
}

/// <summary>stubs/api_server.py on a free port of 127.0.0.1, with stubs/bin first on PATH.</summary>
public sealed class Stubs : IDisposable
{
    public static readonly string Root = FindRoot();
    public readonly string BaseUrl;
    private readonly Process _server;

    public Stubs()
    {
        // Setting PATH affects the whole test process and the child processes it starts, so
        // commands are looked up in stubs/bin first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Port 0 is passed to the server script. The second space-separated word of its first
        // output line is taken as the port for BaseUrl.
        _server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(Root, "stubs", "api_server.py"), "0"]) { RedirectStandardOutput = true })!;
        BaseUrl = "http://127.0.0.1:" + _server.StandardOutput.ReadLine()!.Split(' ')[1];
    }

    public void Dispose() { _server.Kill(); _server.Dispose(); }

    private static string FindRoot()
    {
        // Walks up from the test output folder until a folder holding AIHub.sln is found.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AIHub.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
