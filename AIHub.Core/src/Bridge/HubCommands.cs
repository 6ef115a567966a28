/*
 * Registers the hub's commands on a BridgeDispatcher and checks each command's JSON arguments
 * before handing them to the services in HubServices. Most handlers read arguments through Args,
 * confirm ids with KnownProvider or ExistingChat, call the chat, provider, secret, dialog or
 * update services, and return a view object. Each settings change goes through UpdateSettings,
 * which runs the change inside Settings.Update and raises SettingsChanged only when the result
 * differs. Provider calls that can fail run inside Guard, which turns a ProviderException into a
 * HubException carrying a notice, while bad input becomes a badArgs or notFound HubException.
 */
namespace AIHub.Core.Bridge;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AIHub.Core.Chats;
using AIHub.Core.Models;
using AIHub.Core.Notices;
using AIHub.Core.Settings;

/// <summary>受け付けるコマンドの登録。引数はここで形を確かめる。</summary>
public static class HubCommands
{
    /// <summary>
    /// Chat titles and prompt titles longer than this are cut to 100 characters rather than
    /// rejected.
    /// </summary>
    public const int MaxTitleLength = 100;
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes; a picked image larger than this is refused before it is
    /// copied.
    /// </summary>
    public const long MaxWallpaperBytes = 50L * 1024 * 1024;
    /// <summary>
    /// Matched against the lowercased extension, so "PHOTO.JPG" yields ".jpg" and passes.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp"];

    /// <summary>
    /// Keys are compared ordinally, so "ReadOnly" or "readonly" does not match "readOnly" and is
    /// refused.
    /// </summary>
    private static readonly Dictionary<string, CodePermission> Permissions = new(StringComparer.Ordinal)
    {
        ["readOnly"] = CodePermission.ReadOnly,
        ["acceptEdits"] = CodePermission.AcceptEdits,
        ["bypassAll"] = CodePermission.BypassAll,
    };

    /// <summary>
    /// Both local helpers register through d.Register with a task-returning handler, so the
    /// dispatcher sees one shape for every command.
    /// </summary>
    public static void RegisterAll(BridgeDispatcher d, HubServices s)
    {
        void HandleAsync(string name, Func<JsonElement, Task<object?>> handler)
            => d.Register(name, handler);

        // The synchronous handler runs before Task.FromResult, so an exception it throws comes out
        // of the wrapping lambda directly instead of inside a faulted task.
        void Handle(string name, Func<JsonElement, object?> handler)
            => d.Register(name, a => Task.FromResult(handler(a)));

        // --- 起動と一覧 ---
        Handle("app.ready", _ => new
        {
            Providers = s.Providers.Views(),
            Settings = SettingsView.Of(s.Settings.Load()),
            Chats = s.Chats.ListChats(),
            Wallpapers = Wallpapers.BuiltIn,
            Updates = s.Updates.Current,
            Prompts = s.Chats.ListPrompts().Select(PromptView.Of).ToList(),
            WebPanels = AIHub.Core.Web.WebPanels.Views(s.Settings.Load()),
        });

        // The plain chat list, without the provider, settings and wallpaper data that app.ready
        // also bundles.
        Handle("chat.list", _ => s.Chats.ListChats());

        // A chat id that GetChat does not find becomes a notFound error instead of a null result.
        Handle("chat.open", a => ChatDetailView.Of(
            s.Chats.GetChat(Args.Str(a, "chatId")) ?? throw NotFound()));

        // --- 会話の操作 ---
        Handle("chat.rename", a =>
        {
            // Checking existence first means an unknown id is refused as notFound before Rename
            // runs.
            var chatId = ExistingChat(s, a);
            // Surrounding spaces are trimmed before both the empty check and the cut, so "  a  "
            // is stored as "a".
            var title = Args.Str(a, "title").Trim();
            if (title.Length == 0) throw BadArgs("名前が空です。");
            // A 130-character title is stored as its first 100 characters.
            s.Chats.Rename(chatId, title.Length > MaxTitleLength ? title[..MaxTitleLength] : title);
            return s.Chats.GetSummary(chatId);
        });

        Handle("chat.pin", a =>
        {
            var chatId = ExistingChat(s, a);
            s.Chats.SetPinned(chatId, Args.Bool(a, "pinned"));
            return s.Chats.GetSummary(chatId);
        });

        Handle("chat.archive", a =>
        {
            var chatId = ExistingChat(s, a);
            s.Chats.SetArchived(chatId, Args.Bool(a, "archived"));
            return s.Chats.GetSummary(chatId);
        });

        Handle("chat.delete", a =>
        {
            // The id is not checked against the stored chats here, so Stop and Delete receive it
            // as given.
            var chatId = Args.Str(a, "chatId");
            // 考え中の返答を止めてから消す。終わって書き戻すと返答が無いまま残るため。
            s.ChatService.Stop(chatId, null);
            s.Chats.Delete(chatId);
            return null;
        });

        // --- 送信 ---
        HandleAsync("chat.send", async a =>
        {
            // 会話を選んでいないときは、新しい会話を次に作る目印として null を渡す。
            var chatId = Args.OptStr(a, "chatId");
            // A given chat id must already exist; only a missing id means a new chat.
            if (chatId != null && s.Chats.GetSummary(chatId) == null) throw NotFound();

            var text = Args.Str(a, "text");
            var settings = s.Settings.Load();
            // ToList forces every target to be built and checked here, so one bad target aborts
            // the whole send before SendAsync is called.
            var targets = Args.Array(a, "targets").Select(t =>
            {
                var providerId = Args.Str(t, "providerId");
                var provider = settings.ForProvider(providerId);
                var mode = Args.OptStr(t, "mode") ?? "ask";
                // A missing mode counts as "ask"; any other value than ask or work is refused.
                if (mode is not ("ask" or "work")) throw BadArgs("mode は ask か work です。");

                // チャットモード。読み取り専用、専用フォルダに固定。
                if (mode == "ask")
                {
                    // Every ask target shares this one folder under LocalRoot, and CreateDirectory
                    // does nothing when it already exists.
                    var dir = Path.Combine(s.Paths.LocalRoot, "ask");
                    Directory.CreateDirectory(dir);
                    // Ask mode ignores any permission or workingDir argument and always sends with
                    // ReadOnly.
                    return new SendTarget(providerId, Args.OptStr(t, "model") ?? provider.Model, dir,
                        CodePermission.ReadOnly);
                }

                var permissionText = Args.OptStr(t, "permission");
                // An explicit permission string must be one of the three known names; without one,
                // the provider's stored permission is used.
                var permission = permissionText != null ? ParsePermission(permissionText) : provider.Permission;
                var workingDir = Args.OptStr(t, "workingDir") ?? provider.WorkingDirectory;
                // The folder comes from the argument or else the provider's stored folder; an
                // empty or blank result stops the send.
                if (string.IsNullOrWhiteSpace(workingDir)) throw BadArgs("作業モードには作業フォルダが要ります。");
                return new SendTarget(providerId, Args.OptStr(t, "model") ?? provider.Model, workingDir, permission);
            }).ToList();

            return await s.ChatService.SendAsync(chatId, text, targets, CancellationToken.None);
        });

        Handle("chat.stop", a =>
        {
            s.ChatService.Stop(Args.Str(a, "chatId"), Args.OptStr(a, "providerId"));
            return null;
        });

        Handle("reply.save", a =>
        {
            s.Chats.SetSaved(Args.Str(a, "replyId"), Args.Bool(a, "saved"));
            return null;
        });

        // --- ツール ---
        HandleAsync("provider.setKey", async a =>
        {
            // The id must match a provider view before the key is looked at.
            var id = KnownProvider(s, a);
            var key = Args.Str(a, "key").Trim();
            // 先頭と末尾の空白と改行は捨て、それ以外に
            // 空白や制御文字が混ざっているキーは受け付けない。
            if (key.Length is > 512 or 0 || key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
                throw BadArgs("API キーの形が正しくありません。");
            // The key is checked with the provider first; if Guard throws, SetKey is never reached
            // and nothing is stored.
            var models = await Guard(s, id,
                () => s.Providers.ValidateKeyAsync(id, key, CancellationToken.None));
            s.Secrets.SetKey(id, key);
            // Refreshing after SetKey lets the provider views pick up the new key before the
            // status is published and returned.
            await s.Providers.RefreshAsync(CancellationToken.None);
            d.Publish(HubEventNames.ProviderStatus, s.Providers.ViewOf(id));
            return new { Models = models };
        });

        HandleAsync("provider.removeKey", async a =>
        {
            var id = KnownProvider(s, a);
            s.Secrets.RemoveKey(id);
            // Refreshing after removal makes the returned view reflect the missing key.
            await s.Providers.RefreshAsync(CancellationToken.None);
            return s.Providers.ViewOf(id);
        });

        HandleAsync("provider.testKey", async a =>
        {
            var id = KnownProvider(s, a);
            // Tests the key already stored, not a key from the arguments.
            var key = s.Secrets.GetKey(id) ?? throw BadArgs("API キーが未設定です。");
            var models = await Guard(s, id,
                () => s.Providers.ValidateKeyAsync(id, key, CancellationToken.None));
            return new { Models = models };
        });

        HandleAsync("provider.listModels", async a =>
        {
            var id = KnownProvider(s, a);
            var models = await Guard(s, id,
                () => s.Providers.ListModelsAsync(id, CancellationToken.None));

            // 選んでいるモデルが一覧に無ければ告げる。
            var selected = s.Settings.Load().ForProvider(id).Model;
            // A stale selection only raises a notice; the model list is still returned and the
            // stored model is left as is.
            if (selected != null && !models.Contains(selected))
                d.Publish(HubEventNames.Notice, NoticeCatalog.ForError(ProviderErrorCode.ModelNotFound, id,
                    s.Providers.ViewOf(id).Name));
            return models;
        });

        Handle("provider.setModel", a =>
        {
            var id = KnownProvider(s, a);
            var model = Args.Str(a, "model").Trim();
            // Unlike the API key, a model name may contain inner spaces; only control characters
            // and lengths of 0 or over 200 are refused.
            if (model.Length is > 200 or 0 || model.Any(char.IsControl))
                throw BadArgs("モデルの名前が正しくありません。");
            UpdateProvider(s, id, p => p with { Model = model });
            return s.Providers.ViewOf(id);
        });

        HandleAsync("provider.setEnabled", async a =>
        {
            var id = KnownProvider(s, a);
            var enabled = Args.Bool(a, "enabled");
            UpdateProvider(s, id, p => p with { Enabled = enabled });
            // 認証状態に関わるので、見直す。
            await s.Providers.RefreshAsync(CancellationToken.None);
            return s.Providers.ViewOf(id);
        });

        Handle("provider.setPermission", a =>
        {
            var id = KnownProvider(s, a);
            var permission = ParsePermission(Args.Str(a, "permission"));
            UpdateProvider(s, id, p => p with { Permission = permission });
            return s.Providers.ViewOf(id);
        });

        HandleAsync("provider.pickFolder", async a =>
        {
            var id = KnownProvider(s, a);
            var picked = await s.Dialogs.PickFolderAsync();
            // A cancelled dialog leaves the stored folder unchanged and returns Path as null.
            if (picked is { } path) UpdateProvider(s, id, p => p with { WorkingDirectory = path });
            return new { Path = picked };
        });

        HandleAsync("provider.refreshLocal", async _ =>
        {
            await s.Providers.RefreshAsync(CancellationToken.None);
            return s.Providers.Views();
        });

        HandleAsync("provider.addLocalServer", async a =>
        {
            var url = NormalizeLocalUrl(Args.Str(a, "baseUrl"));
            // The duplicate check ignores case; when the URL is already listed the settings object
            // is returned unchanged, so UpdateSettings raises no SettingsChanged.
            UpdateSettings(s, x => x.CustomLocalServers.Contains(url, StringComparer.OrdinalIgnoreCase)
                ? x
                : x with { CustomLocalServers = [.. x.CustomLocalServers, url] });
            await s.Providers.RefreshAsync(CancellationToken.None);
            return s.Providers.Views();
        });

        HandleAsync("provider.removeLocalServer", async a =>
        {
            // Trimmed the same way as NormalizeLocalUrl but not validated, so any stored entry can
            // still be removed.
            var url = Args.Str(a, "baseUrl").Trim().TrimEnd('/');
            UpdateSettings(s, x => x with
            {
                CustomLocalServers = x.CustomLocalServers
                    .Where(u => !string.Equals(u, url, StringComparison.OrdinalIgnoreCase)).ToList(),
            });
            await s.Providers.RefreshAsync(CancellationToken.None);
            return s.Providers.Views();
        });

        // Ollama だけは使いたいときに自分で起こす。既定では起こさない。
        Handle("provider.startOllama", _ =>
        {
            // A false result from TryStartOllama is reported as notFound.
            if (!s.Providers.TryStartOllama()) throw new HubException("notFound", "Ollama が見つかりませんでした。");
            return null;
        });

        HandleAsync("provider.login", async a =>
        {
            var id = KnownProvider(s, a);
            // The lambda returns 0 only to fit Guard's Task<T> shape; the value is discarded.
            await Guard(s, id, async () => { await s.Providers.LoginAsync(id, CancellationToken.None); return 0; });
            return null;
        });

        HandleAsync("provider.install", async a =>
        {
            var id = KnownProvider(s, a);
            await Guard(s, id, async () => { await s.Providers.InstallAsync(id, CancellationToken.None); return 0; });
            return null;
        });

        Handle("provider.openSite", a =>
        {
            var id = KnownProvider(s, a);
            var which = Args.Str(a, "which");
            // Only these three site kinds are accepted, and the URL the provider gives must still
            // pass RequireWebUrl before it is opened.
            if (which is not ("key" or "billing" or "install")) throw BadArgs("which は key、billing、install のどれかです。");
            var url = s.Providers.SiteUrl(id, which) ?? throw NotFound();
            s.Dialogs.OpenUrl(RequireWebUrl(url));
            return null;
        });

        // --- 見た目と動き ---
        Handle("settings.get", _ => SettingsView.Of(s.Settings.Load()));

        Handle("settings.set", a =>
        {
            var patch = Args.Obj(a, "patch");
            // The patch is applied to the settings Update passes in, so any bad field throws
            // before a new settings value is produced.
            return SettingsView.Of(UpdateSettings(s, x => ApplyPatch(x, patch)));
        });

        Handle("wallpaper.set", a =>
        {
            var id = Args.Str(a, "id");
            // The id is checked against the settings being updated, so "custom" is accepted only
            // once a custom file is recorded.
            return SettingsView.Of(UpdateSettings(s, x => x with { Wallpaper = x.Wallpaper with { Id = CheckWallpaperId(x, id) } }));
        });

        HandleAsync("wallpaper.pickCustom", async a =>
        {
            var picked = await s.Dialogs.PickImageAsync();
            // A cancelled picker returns the current settings without changing anything.
            if (picked is not { } source) return SettingsView.Of(s.Settings.Load());

            var ext = Path.GetExtension(source).ToLowerInvariant();
            // Both the extension and the file's presence are checked before the size is read, so
            // FileInfo.Length is only taken on an existing file.
            if (!ImageExtensions.Contains(ext) || !File.Exists(source))
                throw BadArgs("JPEG、PNG、WebP の画像を選んでください。");
            if (new FileInfo(source).Length > MaxWallpaperBytes)
                throw BadArgs("画像が大きすぎます（50 MB まで）。");

            Directory.CreateDirectory(s.Paths.CustomWallpaperDir);
            // "custom-" plus the 32-digit GUID is cut to 15 characters, leaving "custom-" and 8
            // hex digits, and the extension is added after the cut.
            var fileName = $"custom-{Guid.NewGuid():N}"[..15] + ext;
            // The copy is made before settings change, so the settings never name a file that has
            // not been written.
            File.Copy(source, Path.Combine(s.Paths.CustomWallpaperDir, fileName));

            string? old = null;
            var settings = UpdateSettings(s, x =>
            {
                // The previous file name is captured inside the update callback, from the same
                // settings value the change is applied to.
                old = x.Wallpaper.CustomFile;
                return x with { Wallpaper = x.Wallpaper with { Id = Wallpapers.CustomId, CustomFile = fileName } };
            });
            // 入れ替えたので、使わなくなった前の絵は消す。名前で削るのは、
            // 組み込みの絵やユーザーフォルダのほかのファイルを巻き込まないため。
            if (old != null && old != fileName && Path.GetFileName(old) == old)
                File.Delete(Path.Combine(s.Paths.CustomWallpaperDir, old));
            // Returns the settings that now point at the newly copied file.
            return SettingsView.Of(settings);
        });

        // --- 定型文 ---
        Handle("prompts.list", _ => s.Chats.ListPrompts().Select(PromptView.Of).ToList());

        Handle("prompts.save", a =>
        {
            var title = Args.Str(a, "title").Trim();
            var body = Args.Str(a, "body");
            // The title is trimmed before the empty check, while the body is kept as given and
            // only refused when blank.
            if (title.Length == 0 || string.IsNullOrWhiteSpace(body))
                throw BadArgs("名前と本文を入れてください。");
            var category = Args.OptStr(a, "category")?.Trim() ?? "";
            var all = s.Chats.ListPrompts();
            var id = Args.OptStr(a, "id");
            // A new prompt goes after the highest order; with orders 0, 1 and 4 it gets 5, and
            // with no prompts it gets 0.
            var order = id == null
                ? all.Count == 0 ? 0 : all.Max(p => p.SortOrder) + 1
                : (all.FirstOrDefault(p => p.Id == id) ?? throw NotFound()).SortOrder;
            return PromptView.Of(s.Chats.SavePrompt(new PromptItem(
                id ?? "", title.Length > MaxTitleLength ? title[..MaxTitleLength] : title, body, category, order)));
        });

        Handle("prompts.delete", a =>
        {
            // The id is passed on without a check against the stored prompts.
            s.Chats.DeletePrompt(Args.Str(a, "id"));
            return null;
        });

        // --- 更新 ---
        HandleAsync("updates.checkNow", async _ => await s.Updates.CheckNowAsync());
        // 返答を作っている最中は入れ替えない（返答が途中で切れるため）。あとでもう一度どうぞと返す。
        Handle("updates.applyApp", _ => new { Applied = !s.ChatService.IsBusy && s.Updates.ApplyAppUpdate() });

        // Any http or https address from the caller is opened after trimming; other schemes are
        // refused.
        Handle("link.open", a =>
        {
            s.Dialogs.OpenUrl(RequireWebUrl(Args.Str(a, "url")));
            return null;
        });
    }

    /// <summary>自分の PC に置くローカル AI（OpenAI 互換 API）のアドレスを、留めて使う形に整える。
    /// 自分の PC か LAN の中の番地だけ通す。
    /// 名前解決はしないので、自分の PC では解けない名前は「使えない」に倒す。</summary>
    public static string NormalizeLocalUrl(string raw)
    {
        var value = raw.Trim().TrimEnd('/');
        // User info, a query or a fragment is refused, so only scheme, host, port and path remain.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || !IsLocalHost(uri))
            throw BadArgs("自分の PC か LAN 内のアドレス（例：http://192.168.1.20:11434/v1）を入れてください。");
        // The trimmed text is returned as typed, not a re-serialized Uri, so stored entries keep
        // their original spelling.
        return value;
    }

    /// <summary>ホストが自分の PC か LAN の番地か。名前は見るだけで解決しない。</summary>
    private static bool IsLocalHost(Uri uri)
    {
        // IdnHost gives the ASCII form of the host, so the name checks compare plain ASCII text.
        var host = uri.IdnHost;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            return true;
        // Brackets are stripped so an IPv6 host parses; any other name that is not an address
        // fails here.
        if (!IPAddress.TryParse(host.Trim('[', ']'), out var ip)) return false;
        if (IPAddress.IsLoopback(ip)) return true;
        // For IPv6, only loopback, link-local and unique-local addresses pass.
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 // 10.0.0.0/8
               || b[0] == 172 && b[1] is >= 16 and <= 31 // 172.16.0.0/12
               || b[0] == 192 && b[1] == 168 // 192.168.0.0/16
               || b[0] == 169 && b[1] == 254; // 169.254.0.0/16
    }

    /// <summary>設定の変更を適用する。形がおかしければ断る。</summary>
    private static HubSettings ApplyPatch(HubSettings s, JsonElement patch)
    {
        // A missing field keeps its current value; a present field must be a JSON true or false,
        // so "true" as a string is refused.
        bool Flag(string name, bool current)
        {
            if (!patch.TryGetProperty(name, out var v)) return current;
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => throw BadArgs($"{name} は true か false です。"),
            };
        }

        // Starts from the current hotkey, which TryParse overwrites only when the patch contains a
        // hotkey string.
        var hotkey = s.Hotkey;
        if (patch.TryGetProperty("hotkey", out var hk))
        {
            // A non-string or unparsable hotkey throws, so a bad hotkey rejects the whole patch.
            if (hk.ValueKind != JsonValueKind.String
                || !HotkeySetting.TryParse(hk.GetString(), out hotkey))
                throw BadArgs("呼び出しキーの形が正しくありません（例：Ctrl+Alt+Space）。");
        }

        var wallpaper = s.Wallpaper;
        if (patch.TryGetProperty("wallpaper", out var wp))
        {
            // A wallpaper value that is not an object is refused, even one holding no fields.
            if (wp.ValueKind != JsonValueKind.Object) throw BadArgs("wallpaper の形が正しくありません。");
            if (wp.TryGetProperty("id", out var id))
            {
                if (id.ValueKind != JsonValueKind.String) throw BadArgs("背景の id が正しくありません。");
                // The id is checked against the settings before the patch, so "custom" needs a
                // custom file already recorded.
                wallpaper = wallpaper with { Id = CheckWallpaperId(s, id.GetString()!) };
            }
            // Blur must be 0 to 48 and dim 0 to 70; missing fields keep their values, and dim 75
            // is refused.
            wallpaper = wallpaper with { Blur = Range(wp, "blur", wallpaper.Blur, Wallpapers.MaxBlur), Dim = Range(wp, "dim", wallpaper.Dim, Wallpapers.MaxDim) };
        }

        // Field names the patch does not mention are ignored, and any bad flag here throws before
        // the new value is returned.
        return s with
        {
            CloseToTray = Flag("closeToTray", s.CloseToTray),
            CtrlEnterToSend = Flag("ctrlEnterToSend", s.CtrlEnterToSend),
            RecordHistory = Flag("recordHistory", s.RecordHistory),
            AutoDataUpdates = Flag("autoDataUpdates", s.AutoDataUpdates),
            AutoAppUpdates = Flag("autoAppUpdates", s.AutoAppUpdates),
            Lightweight = Flag("lightweight", s.Lightweight),
            FirstRunCompleted = Flag("firstRunCompleted", s.FirstRunCompleted),
            Hotkey = hotkey,
            Wallpaper = wallpaper,
        };
    }

    private static int Range(JsonElement patch, string name, int current, int max)
    {
        if (!patch.TryGetProperty(name, out var v)) return current;
        // TryGetInt32 refuses fractions and numbers outside int, so 1.5 or 1e12 is rejected like a
        // value out of range.
        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) || n < 0 || n > max)
            throw BadArgs($"{name} は 0〜{max} です。");
        return n;
    }

    private static string CheckWallpaperId(HubSettings s, string id)
    {
        // Built-in ids always pass; "custom" passes only when a custom file name is stored.
        if (Wallpapers.IsBuiltIn(id) || (id == Wallpapers.CustomId && s.Wallpaper.CustomFile != null))
            return id;
        throw BadArgs("その背景はありません。");
    }

    private static HubSettings UpdateSettings(HubServices s, Func<HubSettings, HubSettings> change)
    {
        // Records the settings Update passed to the callback, so the change is compared against
        // the exact value it was applied to.
        HubSettings? before = null;
        var after = s.Settings.Update(x => { before = x; return change(x); });
        // SettingsChanged fires only when the callback ran and produced a value unequal to the one
        // it was given.
        if (before != null && before != after) s.SettingsChanged?.Invoke(before, after);
        return after;
    }

    /// <summary>
    /// A new dictionary is built so the earlier settings' Providers dictionary is left untouched,
    /// and the change applies to what ForProvider returns for the id.
    /// </summary>
    private static void UpdateProvider(HubServices s, string id, Func<ProviderSettings, ProviderSettings> change)
        => UpdateSettings(s, x => x with
        {
            Providers = new Dictionary<string, ProviderSettings>(x.Providers) { [id] = change(x.ForProvider(id)) },
        });

    /// <summary>ツール統合が投げた誤りを通知の形に直して渡す。</summary>
    private static async Task<T> Guard<T>(HubServices s, string providerId, Func<Task<T>> call)
    {
        // Only ProviderException is translated; other exceptions pass through unchanged.
        try { return await call(); }
        catch (ProviderException e)
        {
            // The notice uses the provider's display name from its view, and its code and text
            // become the HubException's.
            var notice = NoticeCatalog.ForError(e.Code, providerId, s.Providers.ViewOf(providerId).Name);
            throw new HubException(notice.Code, notice.Text);
        }
    }

    /// <summary>知っているツールの名前かを確かめる。</summary>
    private static string KnownProvider(HubServices s, JsonElement a)
    {
        var id = Args.Str(a, "providerId");
        // The id must equal a current provider view id exactly, with ordinal string comparison.
        if (!s.Providers.Views().Any(v => v.Id == id)) throw BadArgs($"{id} は使えません。");
        return id;
    }

    /// <summary>会話の番号を確かめる。見つからなければ notFound で断る。</summary>
    private static string ExistingChat(HubServices s, JsonElement a)
    {
        var id = Args.Str(a, "chatId");
        return s.Chats.GetSummary(id) != null ? id : throw NotFound();
    }

    /// <summary>
    /// Unknown text is refused as badArgs rather than falling back to the provider's stored
    /// permission.
    /// </summary>
    private static CodePermission ParsePermission(string text)
        => Permissions.TryGetValue(text, out var p)
            ? p
            : throw BadArgs("permission は readOnly、acceptEdits、bypassAll のどれかです。");

    /// <summary>開いてよい場所は http(s) のアドレスだけ。前後の空白を除いて返す。</summary>
    private static string RequireWebUrl(string url)
    {
        // The trimmed value is both checked and returned, so surrounding spaces never reach
        // OpenUrl.
        var value = url.Trim();
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
               && uri.Scheme is "http" or "https"
            ? value
            : throw BadArgs("http か https のアドレスだけ開けます。");
    }

    /// <summary>
    /// Every argument check above throws this, tagged with the badArgs code.
    /// </summary>
    private static HubException BadArgs(string message) => new("badArgs", message);
    /// <summary>
    /// Every missing chat, prompt or site URL is reported with this shared notFound code and
    /// message.
    /// </summary>
    private static HubException NotFound() => new("notFound", "見つかりませんでした。");
}
