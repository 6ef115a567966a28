/*
 * Registers the bridge commands for web panels: listing, layout, sending, navigation and per-panel
 * settings. Each handler loads settings fresh and resolves ids through WebPanels.ViewOf, so ids
 * outside the built-in catalogue throw before IWebPanelHost is touched. Sending also records a
 * chat turn in ChatStore and publishes updates through the dispatcher.
 */
using System.Text.Json;
using AIHub.Core.Bridge;
using AIHub.Core.Chats;
using AIHub.Core.Settings;

namespace AIHub.Core.Web;

/// <summary>Webパネルのコマンド。一覧・配置・送信・移動・設定変更を受け付ける。</summary>
public static class WebCommands
{
    /// <summary>
    /// Event name published when an external open finishes, carrying the panel id and whether
    /// placement succeeded.
    /// </summary>
    public const string ExternalPlaced = "web.externalPlaced";
    public const string Navigated = "web.navigated";

    /// <summary>
    /// Exclusive bound on the magnitude of every layout coordinate and size.
    /// </summary>
    private const double MaxSize = 100000;

    public static void RegisterAll(BridgeDispatcher d, SettingsStore settings, ChatStore chats, IWebPanelHost host)
    {
        d.Register("web.list", _ => Task.FromResult<object?>(WebPanels.Views(settings.Load())));
        d.Register("web.layout", a =>
        {
            // Every rectangle is parsed before SetLayout runs, so one bad entry throws and no
            // layout is applied.
            host.SetLayout(Args.Array(a, "panels").Select(ReadRect).ToList());
            return Task.FromResult<object?>(null);
        });
        d.Register("web.send", a =>
        {
            var text = Args.Str(a, "text");
            if (string.IsNullOrWhiteSpace(text)) throw new HubException("badArgs", "本文が空です。");
            var current = settings.Load();
            // Duplicates are dropped before lookup, so ["web:chatgpt","web:chatgpt"] yields one
            // target.
            var targets = Args.Array(a, "targets").Select(t =>
            {
                if (t.ValueKind != JsonValueKind.String) throw new HubException("badArgs", "targets は id の並びです。");
                return t.GetString()!;
            }).Distinct().Select(id => WebPanels.ViewOf(current, id)).ToList();
            if (targets.Count == 0) throw new HubException("badArgs", "送り先がありません。");
            // ViewOf does not filter disabled panels, so this check is what stops sends to one
            // switched off in settings.
            var off = targets.FirstOrDefault(v => !v.Enabled);
            if (off != null) throw new HubException("badArgs", off.Name + " は無効になっています。");
            var chatId = Args.OptStr(a, "chatId");
            if (chatId != null && chats.GetSummary(chatId) == null)
                throw new HubException("notFound", "見つかりませんでした。");
            // All checks above run before any navigation, clipboard write or chat change, so a
            // rejected request has no side effects.
            var navigated = new List<string>();
            var copied = new List<string>();
            var external = new List<string>();
            foreach (var v in targets)
            {
                var plan = WebPanels.BuildSend(v, text);
                if (plan.CopyToClipboard) copied.Add(v.Id);
                if (v.External)
                {
                    external.Add(v.Id);
                    var panelId = v.Id;
                    // The open is not awaited; the reply returns at once and ExternalPlaced
                    // follows later, with Placed false if the task faulted, was cancelled or
                    // returned false.
                    host.OpenExternalAsync(panelId, plan.Url).ContinueWith(t =>
                    {
                        d.Publish(ExternalPlaced, new { Id = panelId, Placed = t.IsCompletedSuccessfully && t.Result });
                    }, TaskScheduler.Default);
                }
                else
                {
                    host.Navigate(v.Id, plan.Url);
                    navigated.Add(v.Id);
                }
            }
            // The clipboard is written once with the raw text, however many targets need pasting.
            if (copied.Count > 0) host.CopyToClipboard(text);
            chatId ??= chats.CreateChat(ChatService.TitleOf(text));
            // The turn lists every target, whether navigated, opened externally or only copied.
            chats.AddTurn(chatId, text, targets.Select(v => v.Id).ToList());
            var summary = chats.GetSummary(chatId);
            if (summary != null) d.Publish(HubEventNames.ChatUpdated, summary);
            return Task.FromResult<object?>(new { ChatId = chatId, Opened = navigated, Copied = copied, External = external });
        });
        d.Register("web.home", a =>
        {
            var v = WebPanels.ViewOf(settings.Load(), Args.Str(a, "id"));
            // Unlike web.send, this external open is not observed and publishes no ExternalPlaced
            // event.
            if (v.External) host.OpenExternalAsync(v.Id, v.HomeUrl); else host.Navigate(v.Id, v.HomeUrl);
            return Task.FromResult<object?>(null);
        });
        d.Register("web.reload", a =>
        {
            host.Reload(WebPanels.ViewOf(settings.Load(), Args.Str(a, "id")).Id);
            return Task.FromResult<object?>(null);
        });
        d.Register("web.back", a =>
        {
            host.Back(WebPanels.ViewOf(settings.Load(), Args.Str(a, "id")).Id);
            return Task.FromResult<object?>(null);
        });
        d.Register("web.set", a =>
        {
            var id = WebPanels.ViewOf(settings.Load(), Args.Str(a, "id")).Id; // 目録の外を名指すのは ViewOf で止む
            var patch = Args.Obj(a, "patch");
            var template = Args.OptStr(patch, "urlTemplate");
            // The template is checked before Update, so an invalid one throws without touching
            // settings.
            if (template != null) template = WebPanels.CheckTemplate(template);
            var external = Args.Has(patch, "external") ? Args.Bool(patch, "external") : (bool?)null;
            var enabled = Args.Has(patch, "enabled") ? Args.Bool(patch, "enabled") : (bool?)null;
            var next = settings.Update(s =>
            {
                var cur = s.WebPanels.TryGetValue(id, out var found) ? found : new WebPanelSettings();
                var p = cur with
                {
                    UrlTemplate = template ?? cur.UrlTemplate,
                    External = external ?? cur.External,
                    Enabled = enabled ?? cur.Enabled
                };
                // A copied dictionary is returned, leaving the snapshot passed in unchanged.
                return s with { WebPanels = new Dictionary<string, WebPanelSettings>(s.WebPanels) { [id] = p } };
            });
            return Task.FromResult<object?>(WebPanels.ViewOf(next, id));
        });
    }

    /// <summary>
    /// x and y may be negative, width and height must be positive, and all must be finite with
    /// magnitude under MaxSize: x -50 passes, width 0 or x 100000 throws.
    /// </summary>
    private static PanelRect ReadRect(JsonElement e)
    {
        double Num(string name, bool positive)
        {
            if (!Args.Has(e, name) || e.GetProperty(name).ValueKind != JsonValueKind.Number)
                throw new HubException("badArgs", name + " がありません。");
            var v = e.GetProperty(name).GetDouble();
            if (!double.IsFinite(v) || Math.Abs(v) >= MaxSize || (positive && v <= 0))
                throw new HubException("badArgs", name + " が正しくありません。");
            return v;
        }
        var id = Args.Str(e, "id");
        if (!WebPanels.IsWebId(id)) throw new HubException("badArgs", id + " は Webパネルではありません。");
        return new PanelRect(id, Num("x", false), Num("y", false), Num("width", true), Num("height", true));
    }
}
