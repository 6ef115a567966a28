/*
 * Turns chat and saved-prompt records into flat view records for the screen, and holds the
 * wallpaper catalog with its image URLs. ChatDetailView.Of and PromptView.Of copy fields straight
 * across, and ChatDetail's turns become TurnView items with each reply mapped through
 * ReplyView.Of.
 */
using AIHub.Core.Chats;

namespace AIHub.Core.Bridge;

public sealed record ChatDetailView(string Id, string Title, IReadOnlyList<TurnView> Turns)
{
    /// <summary>
    /// Calls ToList on both the turn sequence and each turn's reply sequence, so the view holds
    /// finished lists rather than lazy queries over the source chat.
    /// </summary>
    public static ChatDetailView Of(ChatDetail c) => new(c.Id, c.Title,
        c.Turns.Select(t => new TurnView(t.Id, t.Prompt, t.CreatedAt, t.Targets, t.Replies.Select(ReplyView.Of).ToList())).ToList());
}

/// <summary>壁紙 1 枚。id（識別子）と表示名、画像とぼかし画像の URL。</summary>
public sealed record WallpaperView(string Id, string Name, string Url, string BlurUrl);

/// <summary>壁紙カタログ。組み込み 6 枚と、その画像 URL を持ちます。</summary>
public static class Wallpapers
{
    public const string CustomId = "custom";
    public const string Base = "https://app.aihub/wallpapers/";

    /// <summary>すりガラスの最大強さ。</summary>
    public const int MaxBlur = 48;
    /// <summary>背景の暗さの最大値。</summary>
    public const int MaxDim = 70;

    /// <summary>
    /// Builds both URLs from Base and the id, so "sea" gives Base + "sea.jpg" for the image and
    /// Base + "sea-blur.jpg" for the blurred one.
    /// </summary>
    private static WallpaperView Of(string id, string name) =>
        new(id, name, Base + id + ".jpg", Base + id + "-blur.jpg");

    /// <summary>
    /// IsBuiltIn matches ids against this list only, so CustomId is never counted as built-in.
    /// </summary>
    public static readonly IReadOnlyList<WallpaperView> BuiltIn =
    [
        Of("clouds", "夕焼けの雲"), Of("sea", "雲海"), Of("stars", "星空"),
        Of("lake", "湖"), Of("dawn", "朝焼けの山"), Of("mist", "霧の高原"),
    ];

    /// <summary>組み込み 6 枚の id か。</summary>
    public static bool IsBuiltIn(string id) => BuiltIn.Any(w => w.Id == id);
}

public sealed record PromptView(string Id, string Title, string Body, string Category)
{
    public static PromptView Of(PromptItem p) => new(p.Id, p.Title, p.Body, p.Category);
}

public sealed record UpdatesView(
    string AppVersion, int? DataVersion, string DataStatus, AppUpdateView? AppUpdate);

public sealed record AppUpdateView(string Version, int Progress, bool Ready);
