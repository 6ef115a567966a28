/*
 * Provider jobs through HubCommands -> ProviderRegistry -> the real provider classes, with the
 * bundled catalog's addresses pointed at the stand-ins of stubs/ (API server on 127.0.0.1, CLIs
 * first on PATH).
 */
using System.Text.Json;
using AIHub.Core.Catalog;
using AIHub.Core.Models;
using AIHub.Providers.ChatGptPlan;
using AIHub.Providers.Http;
using AIHub.Providers.Gemini;
using Xunit;

namespace AIHub.Tests;

/// <summary>
/// xUnit makes a new instance of this class for each test, so every test gets its own Hub, while
/// the single Stubs fixture is shared by all tests of the class.
/// </summary>
public sealed class ProviderTests : IClassFixture<Stubs>, IDisposable
{
    private readonly Stubs _stubs;
    private readonly Hub _hub;

    public ProviderTests(Stubs stubs)
    {
        _stubs = stubs;
        // The catalog embedded in the core assembly is read as plain text so its addresses can be
        // rewritten before parsing.
        using var bundled = typeof(CatalogLoader).Assembly.GetManifestResourceStream("AIHub.Core.catalog.json")!;
        // Each hosted API base address becomes the stub server's base URL and the first local
        // server address becomes its /local path, so HTTP provider calls reach the test server,
        // while the second local address is moved to a different loopback address; plain string
        // replacement changes only exact matches of these prefixes.
        var json = new StreamReader(bundled).ReadToEnd()
            .Replace("https://api.anthropic.com", stubs.BaseUrl).Replace("https://api.openai.com", stubs.BaseUrl)
            .Replace("https://generativelanguage.googleapis.com", stubs.BaseUrl)
            .Replace("http://127.0.0.1:11434", stubs.BaseUrl + "/local").Replace("http://127.0.0.1:1234", "http://127.0.0.1:9");
        // The Hub gets a factory rather than a parsed catalog, and the lambda closes over the
        // rewritten text, so each time the Hub calls it the catalog carries the rewritten
        // addresses.
        _hub = new Hub(() => CatalogLoader.Parse(json));
    }

    /// <summary>
    /// Only the per-test Hub is disposed here; xUnit disposes the shared Stubs fixture after the
    /// class's last test.
    /// </summary>
    public void Dispose() => _hub.Dispose();

    /// <summary>
    /// Builds an anonymous object shaped like one entry of chat.send's targets array:
    /// Target("anthropic") gives mode "ask", model "stub-model-a", a null workingDir and permission
    /// "acceptEdits".
    /// </summary>
    private static object Target(string providerId, string mode = "ask", string? workingDir = null) =>
        new { providerId, mode, model = "stub-model-a", workingDir, permission = "acceptEdits" };

    /// <summary>Sends one message and waits for the reply of the first target to end.</summary>
    private async Task<(string ChatId, JsonElement End)> Send(string text, params object[] targets)
    {
        var sent = await _hub.Call("chat.send", new { text, targets });
        // The first property of replyIds is used, so only the first target's reply is followed;
        // later tests index replyIds by provider ID.
        var replyId = sent.GetProperty("replyIds").EnumerateObject().First().Value.GetString();
        // Both event waits are started before either finishes, and WhenAny completes with
        // whichever ends first, so the helper returns on success and on failure alike.
        var end = await Task.WhenAny(
            _hub.Event("reply.done", e => e.GetProperty("replyId").GetString() == replyId),
            _hub.Event("reply.error", e => e.GetProperty("replyId").GetString() == replyId));
        // The second await unwraps the finished inner task to the event's JsonElement payload.
        return (sent.GetProperty("chatId").GetString()!, await end);
    }

    [Theory]
    [InlineData("anthropic")]
    [InlineData("openai")]
    [InlineData("gemini")]
    public async Task KeysAreCheckedWithTheProviderStoredTestedAndRemoved(string id)
    {
        // A key with a space in it is refused as badArgs, while "sk-wrong" is well formed but
        // refused as invalidKey, so the two codes separate a malformed key from one the provider
        // rejects.
        Assert.Equal("badArgs", await _hub.Refused("provider.setKey", new { providerId = id, key = "sk bad" }));
        Assert.Equal("invalidKey", await _hub.Refused("provider.setKey", new { providerId = id, key = "sk-wrong" }));
        // Neither refusal may leave a stored key behind.
        Assert.Null(_hub.Secrets.GetKey(id));
        // The leading space and trailing newline are trimmed before storing, as the next
        // assertions expect the bare "sk-stub-good", and the reply lists the models the provider
        // reports.
        var set = await _hub.Call("provider.setKey", new { providerId = id, key = " sk-stub-good\n" });
        Assert.Contains("stub-model-a", set.GetProperty("models").EnumerateArray().Select(m => m.GetString()));
        Assert.Equal("sk-stub-good", _hub.Secrets.GetKey(id));
        await _hub.Call("provider.testKey", new { providerId = id });
        // The outcome of testKey is read from the provider.status event for this provider, not
        // from the call's own reply.
        Assert.Equal("ready", (await _hub.Event("provider.status", v => v.GetProperty("id").GetString() == id)).GetProperty("state").GetString());
        Assert.False((await _hub.Call("provider.removeKey", new { providerId = id })).GetProperty("key").GetProperty("isSet").GetBoolean());
        // Once the key is removed, testKey is refused as badArgs.
        Assert.Equal("badArgs", await _hub.Refused("provider.testKey", new { providerId = id }));
    }

    [Fact]
    public async Task ModelsPermissionFolderAndSwitchAreKeptPerProvider()
    {
        // The key goes straight into the secret store, skipping the check that setKey performs.
        _hub.Secrets.SetKey("openai", "sk-stub-good");
        // "gone-model" is not among the provider's models, yet setting it is accepted; the
        // listModels call that follows raises a modelNotFound notice.
        await _hub.Call("provider.setModel", new { providerId = "openai", model = "gone-model" });
        Assert.Equal(["stub-model-a", "stub-model-b"], (await _hub.Call("provider.listModels", new { providerId = "openai" })).EnumerateArray().Select(m => m.GetString()));
        Assert.Equal("modelNotFound", (await _hub.Event("notice")).GetProperty("code").GetString());
        // The padded name is trimmed, and setModel replies with the value it stored.
        Assert.Equal("stub-model-b", (await _hub.Call("provider.setModel", new { providerId = "openai", model = " stub-model-b " })).GetProperty("model").GetString());
        // Permission takes a fixed set of values: "bypassAll" is accepted and echoed, "all" is
        // refused as badArgs.
        Assert.Equal("bypassAll", (await _hub.Call("provider.setPermission", new { providerId = "codex", permission = "bypassAll" })).GetProperty("permission").GetString());
        Assert.Equal("badArgs", await _hub.Refused("provider.setPermission", new { providerId = "codex", permission = "all" }));
        // PickedFolder presets the folder that pickFolder receives, and the result is checked
        // through the saved settings for codex.
        _hub.PickedFolder = _hub.Paths.LocalRoot;
        await _hub.Call("provider.pickFolder", new { providerId = "codex" });
        Assert.Equal(_hub.Paths.LocalRoot, _hub.Settings.Load().ForProvider("codex").WorkingDirectory);
        // setEnabled replies with the new enabled value.
        Assert.False((await _hub.Call("provider.setEnabled", new { providerId = "openai", enabled = false })).GetProperty("enabled").GetBoolean());
        // An unknown provider ID is refused as badArgs, not notFound.
        Assert.Equal("badArgs", await _hub.Refused("provider.setModel", new { providerId = "nobody", model = "m" }));
    }

    [Fact]
    public async Task LocalServersAreFoundAddedOnlyWhenLocalAndRemoved()
    {
        // The model served at the rewritten default local address shows up among the views
        // returned by refreshLocal.
        var views = await _hub.Call("provider.refreshLocal");
        Assert.Contains(views.EnumerateArray(), v => v.GetProperty("model").GetString() == "llama3.2:latest");
        // A public address is refused as badArgs.
        Assert.Equal("badArgs", await _hub.Refused("provider.addLocalServer", new { baseUrl = "http://8.8.8.8:11434/v1" }));
        // The trailing slash is deliberate, since the saved value checked below has it dropped.
        var url = _stubs.BaseUrl + "/local/v1/";
        var added = await _hub.Call("provider.addLocalServer", new { baseUrl = url });
        // After the add, the same server is reachable both as the default address and as the
        // custom entry, so the model appears twice.
        Assert.Equal(2, added.EnumerateArray().Count(v => v.GetProperty("model").GetString() == "llama3.2:latest"));
        // Single also asserts that exactly one custom server was saved.
        Assert.Equal(_stubs.BaseUrl + "/local/v1", _hub.Settings.Load().CustomLocalServers.Single());
        // Removal is given the slashed form, and the saved list still ends empty.
        await _hub.Call("provider.removeLocalServer", new { baseUrl = url });
        Assert.Empty(_hub.Settings.Load().CustomLocalServers);
        // The ID is taken from the views captured before the add, that is, the default local
        // server's entry.
        var local = views.EnumerateArray().First(v => v.GetProperty("model").GetString() == "llama3.2:latest").GetProperty("id").GetString()!;
        // The reply echoes the prompt, showing the message went through the local server.
        var (_, end) = await Send("count to three", Target(local));
        Assert.Contains("stub reply to: count to three", end.GetProperty("text").GetString());
    }

    [Fact]
    public async Task SitesOpenAndOllamaStartsOnlyWhenFound()
    {
        // The last entry of Opened is the page just opened, here the key page for which = "key".
        await _hub.Call("provider.openSite", new { providerId = "anthropic", which = "key" });
        Assert.Equal("https://console.anthropic.com/settings/keys", _hub.Opened.Last());
        // "home" is not an accepted page name and is refused as badArgs, while a CLI provider has
        // no billing page and is refused as notFound.
        Assert.Equal("badArgs", await _hub.Refused("provider.openSite", new { providerId = "anthropic", which = "home" }));
        Assert.Equal("notFound", await _hub.Refused("provider.openSite", new { providerId = "codex", which = "billing" }));
        // HOME is saved here and restored in finally because environment variables are
        // process-wide and would otherwise carry into later tests.
        var home = Environment.GetEnvironmentVariable("HOME");
        try
        {
            Environment.SetEnvironmentVariable("HOME", _hub.Paths.LocalRoot);
            // No ollama file exists under the new HOME yet, so startOllama is refused as notFound.
            Assert.Equal("notFound", await _hub.Refused("provider.startOllama"));
            // Once the stub binary is copied to HOME/.local/bin/ollama it is found, and the
            // recorded entry is "start:" followed by that full path.
            var ollama = Path.Combine(_hub.Paths.LocalRoot, ".local", "bin", "ollama");
            Directory.CreateDirectory(Path.GetDirectoryName(ollama)!);
            File.Copy(Path.Combine(Stubs.Root, "stubs", "bin", "ollama"), ollama);
            await _hub.Call("provider.startOllama");
            Assert.Equal("start:" + ollama, _hub.Opened.Last());
        }
        finally { Environment.SetEnvironmentVariable("HOME", home); }
    }

    [Fact]
    public async Task ApiRepliesStreamAreStoredAndWrongKeysBecomeNotices()
    {
        // One provider gets the accepted key and the other the rejected one, so a single send to
        // both targets ends in one success and one failure.
        _hub.Secrets.SetKey("anthropic", "sk-stub-good");
        _hub.Secrets.SetKey("openai", "sk-wrong");
        await _hub.Call("provider.refreshLocal");
        var sent = await _hub.Call("chat.send", new { text = "hello hub", targets = new[] { Target("anthropic"), Target("openai") } });
        var ids = sent.GetProperty("replyIds");
        // replyIds is keyed by provider ID, so each target's reply is matched on its own.
        var done = await _hub.Event("reply.done", e => e.GetProperty("replyId").GetString() == ids.GetProperty("anthropic").GetString());
        Assert.StartsWith("stub reply to: hello hub", done.GetProperty("text").GetString());
        var error = await _hub.Event("reply.error", e => e.GetProperty("replyId").GetString() == ids.GetProperty("openai").GetString());
        // A rejected key ends the reply with reply.error carrying an invalidKey notice.
        Assert.Equal("invalidKey", error.GetProperty("notice").GetProperty("code").GetString());
        // The chat is opened only after chat.updated, so the stored turn already holds both final
        // statuses.
        await _hub.Event("chat.updated");
        var chat = await _hub.Call("chat.open", new { chatId = sent.GetProperty("chatId").GetString() });
        var replies = chat.GetProperty("turns")[0].GetProperty("replies").EnumerateArray().ToList();
        // Ordering by provider puts "anthropic" first, so the statuses read "done" then "failed".
        Assert.Equal(["done", "failed"], replies.OrderBy(r => r.GetProperty("provider").GetString()).Select(r => r.GetProperty("status").GetString()));
        // An unknown chatId is refused as notFound, and "work" mode for an API provider is refused
        // as badArgs.
        Assert.Equal("notFound", await _hub.Refused("chat.send", new { chatId = "nope", text = "x", targets = new[] { Target("anthropic") } }));
        Assert.Equal("badArgs", await _hub.Refused("chat.send", new { text = "x", targets = new[] { Target("anthropic", "work") } }));
        // The STUB_DELAY prefix in the prompt slows the streamed reply enough for a stop to arrive
        // while it is running.
        var slow = await _hub.Call("chat.send", new { text = "STUB_DELAY=0.5 a long answer", targets = new[] { Target("anthropic") } });
        var slowId = slow.GetProperty("replyIds").GetProperty("anthropic").GetString();
        // Waiting for a first delta ensures stop hits a reply that is already streaming; the
        // stopped reply still ends with reply.done, its status "stopped".
        await _hub.Event("reply.delta", e => e.GetProperty("replyId").GetString() == slowId);
        await _hub.Call("chat.stop", new { chatId = slow.GetProperty("chatId").GetString() });
        Assert.Equal("stopped", (await _hub.Event("reply.done", e => e.GetProperty("replyId").GetString() == slowId)).GetProperty("status").GetString());
    }

    [Fact]
    public async Task ChatGptPlanSignsInThroughTheLoopbackAndAnswers()
    {
        // This HttpClient acts as the browser: the open-URL callback hands it the sign-in URL and
        // keeps the GET task in signIn so the test can wait for it.
        using var browser = new HttpClient();
        var signIn = Task.CompletedTask;
        var def = CatalogLoader.LoadBundled().Providers.Single(p => p.Id == "chatgpt-plan");
        // The provider is built directly, outside the Hub, with both plan endpoints on the stub
        // server, the second under /v1.
        var plan = new ChatGptPlanProvider(def, _hub.Secrets, HttpClients.Create(), url => signIn = browser.GetAsync(url),
            new PlanEndpoints(_stubs.BaseUrl, _stubs.BaseUrl + "/v1"));
        Assert.Equal(ProviderState.NeedsSetup, (await plan.EnsureReadyAsync(default)).State);
        await plan.SignInAsync(default);
        // Awaiting the browser request makes sure the loopback sign-in has finished before
        // readiness is checked again.
        await signIn;
        Assert.Equal(ProviderState.Ready, (await plan.EnsureReadyAsync(default)).State);
        var text = "";
        // Streamed updates are joined into one string; the request carries an empty history.
        await foreach (var u in plan.AskAsync(new AskRequest("c1", [], "plan question", new AskOptions("gpt-5", "", CodePermission.ReadOnly, null)), default))
            text += u.Text;
        Assert.Contains("stub reply to: plan question", text);
    }
}

public sealed class CliProviderTests : IClassFixture<Stubs>, IDisposable
{
    /// <summary>
    /// This Hub uses the bundled catalog unchanged.
    /// </summary>
    private readonly Hub _hub = new();

    /// <summary>
    /// The Stubs parameter is unused, but asking for it makes xUnit create the shared fixture for
    /// this class.
    /// </summary>
    public CliProviderTests(Stubs stubs) { }

    public void Dispose() => _hub.Dispose();

    /// <summary>
    /// Refreshes local providers, sends to one target working in LocalRoot with acceptEdits, and
    /// returns whichever of reply.done or reply.error arrives first for that reply.
    /// </summary>
    private async Task<JsonElement> Reply(string text, string providerId, string mode)
    {
        await _hub.Call("provider.refreshLocal");
        var sent = await _hub.Call("chat.send", new { text, targets = new[] { new { providerId, mode, workingDir = _hub.Paths.LocalRoot, permission = "acceptEdits" } } });
        var replyId = sent.GetProperty("replyIds").GetProperty(providerId).GetString();
        // WhenAny yields the finished task, and the second await yields its payload.
        return await await Task.WhenAny(
            _hub.Event("reply.done", e => e.GetProperty("replyId").GetString() == replyId),
            _hub.Event("reply.error", e => e.GetProperty("replyId").GetString() == replyId));
    }

    [Theory]
    [InlineData("claude-code", "claude-stub-note.md")]
    [InlineData("codex", "codex-stub-note.md")]
    [InlineData("codex-app", "codex-stub-note.md")]
    public async Task CodingCliAnswersInBothModesAndEditsOnlyInWorkMode(string providerId, string note)
    {
        await _hub.Call("provider.setEnabled", new { providerId, enabled = true });
        var ask = await Reply("tidy the notes", providerId, "ask");
        Assert.Contains("stub reply to: tidy the notes", ask.GetProperty("text").GetString());
        // Ask mode must leave no note file, while work mode must write one containing the echoed
        // prompt; codex and codex-app share the same note name.
        Assert.False(File.Exists(Path.Combine(_hub.Paths.LocalRoot, note)));
        await Reply("now edit", providerId, "work");
        Assert.Contains("stub reply to: now edit", File.ReadAllText(Path.Combine(_hub.Paths.LocalRoot, note)));
    }

    [Fact]
    public async Task GeminiCliStaysBlockedByItsTerms()
    {
        // A reply to gemini-cli ends with an "unknown" notice, and its provider view shows
        // GeminiPolicy.BlockedMessage as detail.
        Assert.Equal("unknown", (await Reply("hi", "gemini-cli", "ask")).GetProperty("notice").GetProperty("code").GetString());
        var view = (await _hub.Call("app.ready")).GetProperty("providers").EnumerateArray().Single(v => v.GetProperty("id").GetString() == "gemini-cli");
        Assert.Equal(GeminiPolicy.BlockedMessage, view.GetProperty("detail").GetString());
    }

    [Theory]
    [InlineData("claude-code")]
    [InlineData("codex")]
    [InlineData("codex-app")]
    public async Task AFailingCliBecomesTheNoticeItMapsTo(string providerId)
    {
        // AIHUB_STUB_FAIL makes the CLIs fail, and each such failure must map to cliNotLoggedIn;
        // the variable is cleared in finally because it is process-wide.
        Environment.SetEnvironmentVariable("AIHUB_STUB_FAIL", "1");
        await _hub.Call("provider.setEnabled", new { providerId, enabled = true });
        try { Assert.Equal("cliNotLoggedIn", (await Reply("hi", providerId, "ask")).GetProperty("notice").GetProperty("code").GetString()); }
        finally { Environment.SetEnvironmentVariable("AIHUB_STUB_FAIL", null); }
    }

    [Fact]
    public async Task ChatStopEndsARunningReplyAsStopped()
    {
        // The delay keeps the CLI reply running long enough for the checks made while it is busy.
        Environment.SetEnvironmentVariable("AIHUB_STUB_DELAY", "0.5");
        try
        {
            await _hub.Call("provider.refreshLocal");
            var sent = await _hub.Call("chat.send", new { text = "a long answer please", targets = new[] { new { providerId = "claude-code" } } });
            var chatId = sent.GetProperty("chatId").GetString();
            var replyId = sent.GetProperty("replyIds").GetProperty("claude-code").GetString();
            await _hub.Event("reply.delta", e => e.GetProperty("replyId").GetString() == replyId);
            // While a reply runs, a second send to the same chat is refused as busy, and
            // updates.applyApp reports applied false.
            Assert.Equal("busy", await _hub.Refused("chat.send", new { chatId, text = "again", targets = new[] { new { providerId = "claude-code" } } }));
            Assert.False((await _hub.Call("updates.applyApp")).GetProperty("applied").GetBoolean());
            // Unlike the API test, this stop names the provider as well as the chat.
            await _hub.Call("chat.stop", new { chatId, providerId = "claude-code" });
            Assert.Equal("stopped", (await _hub.Event("reply.done", e => e.GetProperty("replyId").GetString() == replyId)).GetProperty("status").GetString());
        }
        finally { Environment.SetEnvironmentVariable("AIHUB_STUB_DELAY", null); }
    }

    /// <summary>
    /// Returns the setup object of the one view with this ID; Single throws if none or several
    /// match.
    /// </summary>
    private static JsonElement SetupOf(JsonElement views, string id) =>
        views.EnumerateArray().Single(v => v.GetProperty("id").GetString() == id).GetProperty("setup");

    [Fact]
    public async Task LoginAndInstallRunTheirConsoles()
    {
        // With the CLIs failing, codex-app and chatgpt-plan both report not logged in.
        Environment.SetEnvironmentVariable("AIHUB_STUB_FAIL", "1");
        try
        {
            var views = await _hub.Call("provider.refreshLocal");
            Assert.False(SetupOf(views, "codex-app").GetProperty("loggedIn").GetBoolean());
            Assert.False(SetupOf(views, "chatgpt-plan").GetProperty("loggedIn").GetBoolean());
        }
        finally { Environment.SetEnvironmentVariable("AIHUB_STUB_FAIL", null); }
        using var bundled = typeof(CatalogLoader).Assembly.GetManifestResourceStream("AIHub.Core.catalog.json")!;
        // Rewriting "PATH:codex" to "PATH:no-codex" gives a second Hub whose codex setup reports
        // not installed but installable.
        var json = new StreamReader(bundled).ReadToEnd().Replace("PATH:codex", "PATH:no-codex");
        // The using block disposes the second Hub before the main one is used again.
        using (var bare = new Hub(() => CatalogLoader.Parse(json)))
        {
            var codex = SetupOf(await bare.Call("provider.refreshLocal"), "codex");
            Assert.False(codex.GetProperty("installed").GetBoolean());
            Assert.True(codex.GetProperty("canInstall").GetBoolean());
        }
        // Login records a console entry ending in "claude", and install records a "run:bash -c"
        // command.
        await _hub.Call("provider.login", new { providerId = "claude-code" });
        Assert.Contains(_hub.Opened, o => o.StartsWith("console:") && o.EndsWith("claude"));
        await _hub.Call("provider.install", new { providerId = "claude-code" });
        Assert.StartsWith("run:bash -c", _hub.Opened.Last());
        // gemini-cli cannot be installed and an API-key provider cannot log in, so both are
        // refused as badArgs.
        Assert.Equal("badArgs", await _hub.Refused("provider.install", new { providerId = "gemini-cli" }));
        Assert.Equal("badArgs", await _hub.Refused("provider.login", new { providerId = "anthropic" }));
    }
}
