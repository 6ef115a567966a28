/*
 * Builds the plain records handed to the web interface from stored settings and replies through
 * static Of factories. Only the settings factory changes data: the hotkey becomes text and a
 * custom wallpaper file becomes an escaped URL.
 */
using System.IO;
using AIHub.Core.Chats;
using AIHub.Core.Models;
using AIHub.Core.Settings;

namespace AIHub.Core.Bridge;

/// <summary>The bridge response/event shapes. Secrets never appear — only booleans.</summary>
public sealed record CliView(string Path, string Version);

/// <summary>
/// CustomUrl is null unless a custom wallpaper file is set; Blur and Dim carry the stored numbers
/// unchanged.
/// </summary>
public sealed record WallpaperStateView(string Id, string? CustomUrl, int Blur, int Dim);

public sealed record SettingsView(
    bool CloseToTray,
    bool CtrlEnterToSend,
    bool RecordHistory,
    bool AutoDataUpdates,
    bool AutoAppUpdates,
    bool Lightweight,
    string Hotkey,
    WallpaperStateView Wallpaper,
    bool FirstRunCompleted)
{
    /// <summary>The webview loads tokenized user wallpapers from this origin.</summary>
    public const string UserWallpaperBase = "https://app.aihub/user-wallpaper/";

    /// <summary>
    /// Uri.EscapeDataString keeps the file name a single path segment, so a name like a b.png is
    /// appended to UserWallpaperBase as a%20b.png.
    /// </summary>
    public static SettingsView Of(HubSettings s) => new(
        s.CloseToTray, s.CtrlEnterToSend, s.RecordHistory, s.AutoDataUpdates, s.AutoAppUpdates,
        s.Lightweight, s.Hotkey.ToString(),
        new WallpaperStateView(
            s.Wallpaper.Id,
            s.Wallpaper.CustomFile is { } f ? UserWallpaperBase + Uri.EscapeDataString(f) : null,
            s.Wallpaper.Blur, s.Wallpaper.Dim),
        s.FirstRunCompleted);
}

public sealed record ReplyView(
    string Id,
    string Provider,
    string Model,
    string Text,
    IReadOnlyList<WorkStep> Steps,
    UsageInfo? Usage,
    ReplyStatus Status,
    long DurationMs,
    bool Saved)
{
    /// <summary>
    /// Copies every stored field one to one, without changing any value.
    /// </summary>
    public static ReplyView Of(StoredReply r) => new(
        r.Id, r.Provider, r.Model, r.Text, r.Steps, r.Usage, r.Status, r.DurationMs, r.Saved);
}

/// <summary>
/// Groups a prompt and its creation time with its targets and replies already shaped as ReplyView.
/// </summary>
public sealed record TurnView(
    string Id,
    string Prompt,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> Targets,
    IReadOnlyList<ReplyView> Replies);
