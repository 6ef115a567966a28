/*
 * Runs every call('name', {...}) of the embedded hub page against a dispatcher holding the hub and
 * web commands on real stores (providers, dialogs, updates and panels faked). Each name must be
 * registered, plausible values must meet no missing-argument error, and every argument the page
 * sends must be one the handler reads: a wrong-typed value for it is refused under its name.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AIHub.Core;
using AIHub.Core.Bridge;
using AIHub.Core.Chats;
using AIHub.Core.Models;
using AIHub.Core.Settings;
using AIHub.Core.Ui;
using AIHub.Core.Web;
using Xunit;

namespace AIHub.Tests;

public sealed class PageTests : IDisposable
{
    /// <summary>MainWindow.RegisterWindowCommands needs WPF, so its names and read arguments are listed.</summary>
    private static readonly Dictionary<string, string[]> WindowCommands = new()
    {
        ["window.minimize"] = [], ["window.maximize"] = [], ["window.close"] = [], ["window.startDrag"] = [],
        ["window.setTopmost"] = ["on"],
    };

    /// <summary>
    /// Each test instance works in its own temp folder, which Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("aihub-page").FullName;
    private readonly Channel _channel = new();
    private readonly ChatStore _chats;
    private int _seq;

    public PageTests()
    {
        var paths = new AppPaths(_dir);
        paths.EnsureCreated();
        var settings = new SettingsStore(paths);
        // Enables the chatgpt panel, so web commands that Params sends with that id find a panel
        // to act on.
        settings.Update(s => s with { WebPanels = new Dictionary<string, WebPanelSettings> { ["web:chatgpt"] = new(Enabled: true) } });
        // History is always recorded here, so the chats that the test creates exist for commands
        // that look them up.
        _chats = new ChatStore(paths.DatabaseFile, () => true, TimeProvider.System);
        var d = new BridgeDispatcher(_channel, (_, _) => { }, (_, _, _) => { });
        // The same FakeProviders object is both the chat service's registry and the admin given to
        // the hub commands.
        var providers = new FakeProviders();
        HubCommands.RegisterAll(d, new HubServices(settings, new SecretStore(paths, new FileKeySecretCipher(paths.KeyFile)), _chats,
            new ChatService(_chats, providers, d, TimeProvider.System), providers, new FakeDialogs(), paths, new FakeUpdates()));
        WebCommands.RegisterAll(d, settings, _chats, new FakePanels());
    }

    public void Dispose()
    {
        _chats.Dispose();
        // Pooled SQLite connections can keep the database file open after the store is disposed.
        // Clearing the pools lets Directory.Delete remove the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task EveryPageCallReachesItsCommandWithArgumentsTheHandlerReads()
    {
        var ui = new UiResources(typeof(UiResources).Assembly);
        // app.js is read from the embedded resources, the same way the window serves it.
        Assert.True(ui.Resolver.TryResolve(new Uri("https://app.aihub/app.js"), out var asset));
        var js = new StreamReader(ui.Open(asset.ResourceName)).ReadToEnd();
        // The pattern captures a call's name and the text of a flat argument object.
        var calls = Regex.Matches(js, @"call\('([\w.]+)', \{([^{}]*)\}\)");
        // Comparing against a count of every call(' makes a call with nested braces or any other
        // shape fail the test instead of being skipped.
        Assert.Equal(Regex.Matches(js, @"call\('").Count, calls.Count); // どの呼び出しも平らな引数で書く
        foreach (Match m in calls)
        {
            var name = m.Groups[1].Value;
            // Keys are the text before each colon. For example, "chatId, title: t" gives chatId
            // and title, so shorthand properties count too.
            var keys = m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(k => k.Split(':')[0].Trim()).ToList();
            // These commands cannot be run here, so every key the page sends must appear among the
            // arguments listed for that command.
            if (WindowCommands.TryGetValue(name, out var read))
            {
                Assert.Subset(read.ToHashSet(), keys.ToHashSet());
                continue;
            }
            // A fresh chat for each name means a command that deletes or changes its chat cannot
            // spoil the next name.
            var chatId = _chats.CreateChat("c");
            // With plausible values the reply may be any result or any other refusal. It must not
            // be the message for an unknown name or for a missing argument.
            var error = await Ask(name, Params(name, keys, chatId, null));
            Assert.True(error != $"{name} はありません。" && !Regex.IsMatch(error, @"^\S+ がありません"), $"{name}: {error}");
            // Each key in turn is replaced by the number 7. The refusal must start with that key's
            // name and a space, which shows the handler read that argument.
            foreach (var key in keys)
            {
                error = await Ask(name, Params(name, keys, chatId, key));
                Assert.True(error.StartsWith(key + " "), $"{name} does not read {key}: {error}");
            }
        }
    }

    /// <summary>Plausible values for the page's argument names; the poisoned one gets a number instead.</summary>
    private static string Params(string command, List<string> keys, string chatId, string? poisoned)
    {
        var o = new JsonObject();
        foreach (var k in keys)
            o[k] = k == poisoned ? 7 : k switch
            {
                "chatId" => chatId, "providerId" => "p", "permission" => "readOnly", "which" => "key",
                "baseUrl" => "http://127.0.0.1:9", "url" => "https://example.com/",
                "pinned" or "archived" or "saved" or "enabled" => true,
                "targets" => command == "web.send" ? new JsonArray("web:chatgpt") : new JsonArray(),
                "panels" => new JsonArray(), "patch" => new JsonObject(),
                "id" => command.StartsWith("web.") ? "web:chatgpt" : command == "wallpaper.set" ? "sea" : command == "prompts.save" ? null : "x",
                _ => "t",
            };
        return o.ToJsonString();
    }

    /// <summary>Sends one request and returns the error message of its reply, or "" for a result.</summary>
    private async Task<string> Ask(string method, string args)
    {
        // Works like Hub.Call, but waits only 10 seconds and returns the message instead of
        // throwing.
        var id = Interlocked.Increment(ref _seq);
        var reply = _channel.Waiting[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is built by hand. Method names match [\w.]+, so they need no escaping, and
        // args is already JSON.
        _channel.Raise($"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"method\":\"{method}\",\"params\":{args}}}");
        var r = await reply.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return r.TryGetProperty("error", out var e) ? e.GetProperty("message").GetString()! : "";
    }

    private sealed class Channel : IUiChannel
    {
        public readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> Waiting = new();
        public event Action<string>? Received;
        public void Raise(string json) => Received?.Invoke(json);

        public void Send(string json)
        {
            var e = JsonDocument.Parse(json).RootElement;
            // Only replies are used; notifications and replies nobody waits for are dropped.
            if (e.TryGetProperty("id", out var id) && Waiting.TryRemove(id.GetInt32(), out var t)) t.SetResult(e);
        }
    }

    private sealed class FakeProviders : IProviderRegistryAdmin
    {
        /// <summary>
        /// One ready API provider, p, backs every view and ViewOf answer.
        /// </summary>
        private static readonly ProviderView View = new("p", "P", "P", "#888", "api", true, "ready", "", null, null,
            new KeyView(false, null), null, "", "readOnly");
        /// <summary>
        /// Get refuses with badArgs. A command that has to run a provider fails there, never with a
        /// missing-argument error.
        /// </summary>
        public IAiProvider Get(string id) => throw new HubException("badArgs", id);
        public IReadOnlyList<IAiProvider> All => [];
        public Task RefreshAsync(CancellationToken ct) => Task.CompletedTask;
        public IReadOnlyList<ProviderView> Views() => [View];
        public ProviderView ViewOf(string id) => View;
        /// <summary>
        /// Any key validates and yields the single model m. ListModelsAsync answers the same way.
        /// </summary>
        public Task<IReadOnlyList<string>> ValidateKeyAsync(string providerId, string key, CancellationToken ct) =>
            Task.FromResult<IReadOnlyList<string>>(["m"]);
        public Task<IReadOnlyList<string>> ListModelsAsync(string providerId, CancellationToken ct) => ValidateKeyAsync(providerId, "", ct);
        public bool TryStartOllama() => true;
        public string? ClaudeCodePath => null;
        public string? SiteUrl(string providerId, string which) => "https://example.com/";
        public Task LoginAsync(string providerId, CancellationToken ct) => Task.CompletedTask;
        public Task InstallAsync(string providerId, CancellationToken ct) => Task.CompletedTask;
    }

    private sealed class FakeDialogs : IDialogs
    {
        /// <summary>
        /// Every pick is cancelled.
        /// </summary>
        public Task<string?> PickFolderAsync() => Task.FromResult<string?>(null);
        public Task<string?> PickImageAsync() => Task.FromResult<string?>(null);
        public void OpenUrl(string url) { }
        public void OpenLoginConsole(string claudePath) { }
    }

    private sealed class FakeUpdates : IUpdatesFacade
    {
        /// <summary>
        /// The update view reports updates as disabled, and applying always answers false.
        /// </summary>
        public UpdatesView Current { get; } = new("1.0.0", null, "disabled", null);
        public Task<UpdatesView> CheckNowAsync() => Task.FromResult(Current);
        public bool ApplyAppUpdate() => false;
    }

    private sealed class FakePanels : IWebPanelHost
    {
        public void Navigate(string id, string url) { }
        public void Reload(string id) { }
        public void Back(string id) { }
        public void SetLayout(IReadOnlyList<PanelRect> panels) { }
        public void CopyToClipboard(string text) { }
        /// <summary>
        /// Opening externally answers false, so a panel is never reported as placed.
        /// </summary>
        public Task<bool> OpenExternalAsync(string id, string url) => Task.FromResult(false);
    }
}
