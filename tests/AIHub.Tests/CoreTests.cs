/*
 * Core jobs run from JSON requests through BridgeDispatcher and HubCommands/WebCommands on real
 * stores, as the window joins them: start, chats, settings and wallpaper, prompts, links and
 * updates, web panels, and the dispatcher's own error answers.
 */
using System.Text.Json;
using AIHub.Core.Models;
using AIHub.Core.Ui;
using Xunit;

namespace AIHub.Tests;

/// <summary>
/// xUnit builds a new instance of this class for each test, so every test gets its own Hub on a
/// fresh temp folder, and Dispose removes it afterwards. No chat, prompt or setting leaks from one
/// test into another.
/// </summary>
public sealed class CoreTests : IDisposable
{
    private readonly Hub _hub = new();

    public void Dispose() => _hub.Dispose();

    [Fact]
    public async Task AppReadyAnswersEverythingTheScreenStartsWith()
    {
        // The chat is created straight through the store before app.ready, so the chats array
        // holds exactly this one entry at index 0.
        _hub.Chats.CreateChat("first");
        var r = await _hub.Call("app.ready");
        Assert.NotEmpty(r.GetProperty("providers").EnumerateArray());
        // A fresh settings store on an empty folder answers with its default hotkey. Nothing in
        // this test has set it.
        Assert.Equal("Ctrl+Space", r.GetProperty("settings").GetProperty("hotkey").GetString());
        Assert.Equal("first", r.GetProperty("chats")[0].GetProperty("title").GetString());
        Assert.Equal(6, r.GetProperty("wallpapers").GetArrayLength());
        // Each listed wallpaper must point at an image in the embedded UI resources. Its url and
        // its blurUrl must both resolve through the same resolver the window uses, with a JPEG
        // content type.
        var ui = new UiResources(typeof(UiResources).Assembly);
        Assert.All(r.GetProperty("wallpapers").EnumerateArray(), w => Assert.All(new[] { "url", "blurUrl" },
            k => Assert.True(ui.Resolver.TryResolve(new Uri(w.GetProperty(k).GetString()!), out var image) && image.ContentType == "image/jpeg")));
        // The version comes from the hub's Updates object, whose Current view is fixed. The test
        // checks that app.ready passes it through unchanged.
        Assert.Equal("1.0.0", r.GetProperty("updates").GetProperty("appVersion").GetString());
        // A fresh folder has no saved prompts and no web panel entries, so both arrays are empty.
        Assert.Equal(0, r.GetProperty("prompts").GetArrayLength());
        Assert.Equal(0, r.GetProperty("webPanels").GetArrayLength());
    }

    [Fact]
    public async Task ChatsAreRenamedPinnedArchivedOpenedAndDeleted()
    {
        // The turn and its finished reply are built through the store, with no provider involved.
        // In UsageInfo(3, 4) the second number is the output token count that the chat.open check
        // below expects as 4.
        var id = _hub.Chats.CreateChat("old");
        var turn = _hub.Chats.AddTurn(id, "hello", ["anthropic"]);
        var reply = _hub.Chats.AddReply(turn, "anthropic", "m");
        _hub.Chats.CompleteReply(reply, "hi", [new WorkStep("read", "a.txt")], new UsageInfo(3, 4), ReplyStatus.Done, 12);

        // A title that is only spaces is refused as badArgs, so blanks count as empty.
        Assert.Equal("badArgs", await _hub.Refused("chat.rename", new { chatId = id, title = "  " }));
        // The spaces around the title are dropped before the cap. This leaves exactly 100
        // characters of the 130 x's, where cutting first and trimming after would leave 98.
        var renamed = await _hub.Call("chat.rename", new { chatId = id, title = "  " + new string('x', 130) + " " });
        Assert.Equal(100, renamed.GetProperty("title").GetString()!.Length);
        Assert.True((await _hub.Call("chat.pin", new { chatId = id, pinned = true })).GetProperty("pinned").GetBoolean());
        Assert.True((await _hub.Call("chat.archive", new { chatId = id, archived = true })).GetProperty("archived").GetBoolean());
        // reply.save is what turns on the saved flag that chat.open reports below.
        await _hub.Call("reply.save", new { replyId = reply, saved = true });

        var chat = await _hub.Call("chat.open", new { chatId = id });
        var stored = chat.GetProperty("turns")[0].GetProperty("replies")[0];
        // A single tuple compares the prompt, text, status, saved flag and output tokens, so one
        // failure message shows all five values.
        Assert.Equal(("hello", "hi", "done", true, 4), (chat.GetProperty("turns")[0].GetProperty("prompt").GetString(),
            stored.GetProperty("text").GetString(), stored.GetProperty("status").GetString(),
            stored.GetProperty("saved").GetBoolean(), stored.GetProperty("usage").GetProperty("outputTokens").GetInt32()));
        // The step summary is the second argument given to WorkStep when the reply was completed.
        Assert.Equal("a.txt", stored.GetProperty("steps")[0].GetProperty("summary").GetString());

        await _hub.Call("chat.delete", new { chatId = id });
        Assert.Equal(0, (await _hub.Call("chat.list")).GetArrayLength());
        // Each request carries pinned and title, so every method has the arguments it needs. Only
        // the deleted chat can cause the notFound answer.
        foreach (var m in new[] { "chat.open", "chat.pin", "chat.rename" })
            Assert.Equal("notFound", await _hub.Refused(m, new { chatId = id, pinned = true, title = "t" }));
        // The chat exists here, and pinned is the string "true" instead of a boolean. It is
        // refused rather than coerced.
        Assert.Equal("badArgs", await _hub.Refused("chat.pin", new { pinned = "true", chatId = _hub.Chats.CreateChat("c") }));
    }

    [Fact]
    public async Task HistoryIsNotWrittenWhileRecordingIsOff()
    {
        // The ChatStore in Hub reads RecordHistory through a callback on every write. The chat
        // created after this patch is therefore never stored, and chat.list stays empty.
        await _hub.Call("settings.set", new { patch = new { recordHistory = false } });
        var id = _hub.Chats.CreateChat("secret");
        _hub.Chats.AddTurn(id, "x", ["p"]);
        Assert.Equal(0, (await _hub.Call("chat.list")).GetArrayLength());
        // Prompts are not governed by the history switch: the prompt is still saved while
        // recording is off.
        await _hub.Call("prompts.save", new { title = "kept", body = "b" });
        Assert.Equal(1, (await _hub.Call("prompts.list")).GetArrayLength());
    }

    [Fact]
    public async Task SettingsPatchIsCheckedWholeAndKept()
    {
        // A valid patch may touch several fields, including nested wallpaper values, in one call.
        var set = await _hub.Call("settings.set", new { patch = new { closeToTray = false, hotkey = "Alt+Shift+K", wallpaper = new { blur = 0, dim = 70 } } });
        Assert.Equal("Alt+Shift+K", set.GetProperty("hotkey").GetString());
        // Each bad patch is refused as a whole. The cases are a string for a boolean, a hotkey
        // with an unknown key name, blur 49 where 0 passed, a fractional dim, and choosing custom
        // through a patch.
        foreach (var bad in new object[] { new { lightweight = "true" }, new { hotkey = "Ctrl+Hyper+K" }, new { wallpaper = new { blur = 49 } },
                     new { wallpaper = new { dim = 1.5 } }, new { wallpaper = new { id = "custom" } } })
            Assert.Equal("badArgs", await _hub.Refused("settings.set", new { patch = bad }));
        var got = await _hub.Call("settings.get");
        // The values from the first patch survive the five refused ones, so a refused patch
        // changes nothing.
        Assert.False(got.GetProperty("closeToTray").GetBoolean());
        Assert.Equal(70, got.GetProperty("wallpaper").GetProperty("dim").GetInt32());
        // An empty hotkey is accepted and kept as empty, rather than refused like an unknown key.
        Assert.Equal("", (await _hub.Call("settings.set", new { patch = new { hotkey = "" } })).GetProperty("hotkey").GetString());
    }

    [Fact]
    public async Task WallpaperIsChosenAndCustomImagesAreCheckedAndReplaced()
    {
        // Built-in wallpapers are chosen by id, and the answer is the whole updated settings
        // object.
        Assert.Equal("sea", (await _hub.Call("wallpaper.set", new { id = "sea" })).GetProperty("wallpaper").GetProperty("id").GetString());
        // custom cannot be chosen through wallpaper.set; it only comes from wallpaper.pickCustom.
        Assert.Equal("badArgs", await _hub.Refused("wallpaper.set", new { id = "custom" }));
        // PickedImage is what the hub's dialog returns. A file named .gif is refused even though
        // it exists.
        _hub.PickedImage = Path.Combine(_hub.Paths.LocalRoot, "me.gif");
        File.WriteAllText(_hub.PickedImage, "gif");
        Assert.Equal("badArgs", await _hub.Refused("wallpaper.pickCustom"));
        _hub.PickedImage = Path.Combine(_hub.Paths.LocalRoot, "big.png");
        // The size is 50 × 1024 × 1024 + 1 = 52,428,801 bytes, one byte over 50 MiB, and it is
        // refused.
        File.WriteAllBytes(_hub.PickedImage, new byte[50 * 1024 * 1024 + 1]);
        Assert.Equal("badArgs", await _hub.Refused("wallpaper.pickCustom"));
        // The same file, cut down to three bytes, passes. Picking twice must leave a single file
        // in CustomWallpaperDir, so a new custom image replaces the old one instead of piling up.
        File.WriteAllBytes(_hub.PickedImage, [1, 2, 3]);
        await _hub.Call("wallpaper.pickCustom");
        var second = (await _hub.Call("wallpaper.pickCustom")).GetProperty("wallpaper");
        Assert.Equal("custom", second.GetProperty("id").GetString());
        Assert.StartsWith("https://app.aihub/user-wallpaper/custom-", second.GetProperty("customUrl").GetString());
        Assert.Single(Directory.GetFiles(_hub.Paths.CustomWallpaperDir));
        // A null pick acts as a cancelled dialog. The call still succeeds and the custom wallpaper
        // stays chosen.
        _hub.PickedImage = null;
        Assert.Equal("custom", (await _hub.Call("wallpaper.pickCustom")).GetProperty("wallpaper").GetProperty("id").GetString());
    }

    [Fact]
    public async Task PromptsAreSavedInOrderUpdatedAndDeleted()
    {
        // The answer to the first save carries the new prompt's id, which the next save passes
        // back to update it.
        var a = await _hub.Call("prompts.save", new { title = " A ", body = "one", category = "c" });
        await _hub.Call("prompts.save", new { title = "B", body = "two" });
        var id = a.GetProperty("id").GetString();
        await _hub.Call("prompts.save", new { id, title = "A2", body = "one" });
        // An empty title is refused. An unknown id answers notFound instead of creating a new
        // prompt.
        Assert.Equal("badArgs", await _hub.Refused("prompts.save", new { title = "", body = "x" }));
        Assert.Equal("notFound", await _hub.Refused("prompts.save", new { id = "nope", title = "t", body = "x" }));
        var list = await _hub.Call("prompts.list");
        // The updated prompt keeps its place ahead of B, so an update does not move it to the end.
        Assert.Equal(["A2", "B"], list.EnumerateArray().Select(p => p.GetProperty("title").GetString()));
        await _hub.Call("prompts.delete", new { id });
        Assert.Equal(1, (await _hub.Call("prompts.list")).GetArrayLength());
    }

    [Fact]
    public async Task LinksAndUpdates()
    {
        // The spaces around the url are trimmed before Dialogs.OpenUrl records it in Opened.
        await _hub.Call("link.open", new { url = " https://example.com/a " });
        Assert.Equal("https://example.com/a", _hub.Opened.Single());
        // A file url is refused, so only web links reach OpenUrl.
        Assert.Equal("badArgs", await _hub.Refused("link.open", new { url = "file:///etc/passwd" }));
        // Both answers come from the hub's Updates object: its fixed upToDate view, and
        // ApplyAppUpdate answering true.
        Assert.Equal("upToDate", (await _hub.Call("updates.checkNow")).GetProperty("dataStatus").GetString());
        Assert.True((await _hub.Call("updates.applyApp")).GetProperty("applied").GetBoolean());
    }

    [Fact]
    public async Task WebPanelsAreSetLaidOutAndSentTo()
    {
        // Sending to a panel that is not yet enabled is refused.
        Assert.Equal("badArgs", await _hub.Refused("web.send", new { text = "q", targets = new[] { "web:chatgpt" } }));
        await _hub.Call("web.set", new { id = "web:chatgpt", patch = new { enabled = true } });
        // The claude panel gets a template with no {q} slot. The send below depends on that to
        // take the other route.
        await _hub.Call("web.set", new { id = "web:claude", patch = new { enabled = true, urlTemplate = "https://claude.ai/new" } });
        // A plain http template is refused, and the earlier https one stays in place.
        Assert.Equal("badArgs", await _hub.Refused("web.set", new { id = "web:claude", patch = new { urlTemplate = "http://x/{q}" } }));
        Assert.Equal(2, (await _hub.Call("web.list")).GetArrayLength());
        // A layout with zero width is refused. The next one, with a negative x, is accepted, so
        // only the size is held to a minimum here.
        Assert.Equal("badArgs", await _hub.Refused("web.layout", new { panels = new[] { new { id = "web:chatgpt", x = 0, y = 0, width = 0, height = 5 } } }));
        await _hub.Call("web.layout", new { panels = new[] { new { id = "web:chatgpt", x = -5, y = 0, width = 300, height = 400 } } });

        // chatgpt's template receives the text url-escaped, with the space becoming %20, and is
        // navigated in place. claude goes through OpenExternalAsync, and the text is put on the
        // clipboard.
        var sent = await _hub.Call("web.send", new { text = "a b", targets = new[] { "web:chatgpt", "web:claude" } });
        Assert.Contains(("navigate:web:chatgpt", (object?)"https://chatgpt.com/?q=a%20b"), _hub.Panels);
        Assert.Contains(("copy", (object?)"a b"), _hub.Panels);
        // PanelHost.OpenExternalAsync answers true, and that comes back as placed in the
        // web.externalPlaced event.
        Assert.True((await _hub.Event("web.externalPlaced")).GetProperty("placed").GetBoolean());
        // web.send also stores a chat turn whose targets list both panels.
        var chat = await _hub.Call("chat.open", new { chatId = sent.GetProperty("chatId").GetString() });
        Assert.Equal(2, chat.GetProperty("turns")[0].GetProperty("targets").GetArrayLength());
        await _hub.Call("web.home", new { id = "web:chatgpt" });
        await _hub.Call("web.reload", new { id = "web:chatgpt" });
        await _hub.Call("web.back", new { id = "web:chatgpt" });
        // This is the full record of host calls in order. The refused layout and the refused sends
        // left nothing in it.
        Assert.Equal(["layout", "navigate:web:chatgpt", "external:web:claude", "copy", "navigate:web:chatgpt", "reload", "back"],
            _hub.Panels.Select(p => p.Name));
    }

    [Fact]
    public async Task DispatcherAnswersUnknownCommandsAndMissingArguments()
    {
        // An unregistered name gets unknownMethod. A missing chatId and a patch that is a number
        // both get badArgs.
        Assert.Equal("unknownMethod", await _hub.Refused("chat.nothing"));
        Assert.Equal("badArgs", await _hub.Refused("chat.open"));
        Assert.Equal("badArgs", await _hub.Refused("settings.set", new { patch = 3 }));
    }
}
