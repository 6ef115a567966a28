/*
 * Holds the user preferences as an immutable record whose init-only properties carry their
 * defaults, so a settings file that lacks a property still loads with the default value. Changes
 * produce a new instance instead of editing this one, and ForProvider gives every provider id a
 * usable value whether or not it has a stored entry.
 */
using AIHub.Core.Models;
using AIHub.Core.Web;

namespace AIHub.Core.Settings;

/// <summary>アプリ設定。schema で形式を決め、フィールドの追加だけなら schema の昇格は要らない。</summary>
public sealed record HubSettings
{
    /// <summary>
    /// Starts at 1, and property defaults fill in anything an older file lacks.
    /// </summary>
    public int Schema { get; init; } = 1;

    public WallpaperSettings Wallpaper { get; init; } = new(Id: "clouds", CustomFile: null);
    public bool CloseToTray { get; init; } = true;
    public bool CtrlEnterToSend { get; init; } = true;
    public bool RecordHistory { get; init; } = true;
    public bool AutoDataUpdates { get; init; } = true;
    public bool AutoAppUpdates { get; init; } = true;

    /// <summary>ウィンドウを伏せるとき、DWM の合成を止めて GPU を解放する。</summary>
    public bool Lightweight { get; init; } = true;

    public HotkeySetting Hotkey { get; init; } = new(Enabled: true, Ctrl: true, Alt: false, Shift: false, Key: "Space");

    /// <summary>はじめの画面を見終えた印。次からはホームを開く。</summary>
    public bool FirstRunCompleted { get; init; }

    /// <summary>この装置に覚えさせたい自作サーバの URL。</summary>
    public IReadOnlyList<string> CustomLocalServers { get; init; } = [];

    /// <summary>
    /// Empty by default, because ForProvider supplies settings for any provider missing here.
    /// </summary>
    public IReadOnlyDictionary<string, ProviderSettings> Providers { get; init; } =
        new Dictionary<string, ProviderSettings>();

    /// <summary>ドックにある窓ごとの好み。</summary>
    public IReadOnlyDictionary<string, WebPanelSettings> WebPanels { get; init; } =
        new Dictionary<string, WebPanelSettings>();

    /// <summary>
    /// On a miss, the fallback is built anew and is not added to Providers, so nothing about it
    /// persists until a changed dictionary is saved.
    /// </summary>
    public ProviderSettings ForProvider(string providerId) =>
        Providers.TryGetValue(providerId, out var s)
            ? s
            : new ProviderSettings(true, null, CodePermission.AcceptEdits, null);
}
