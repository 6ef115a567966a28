/*
 * The parts of HubSettings kept per provider, for the global hotkey and for the wallpaper. A
 * hotkey reads and writes as text such as "Ctrl+Alt+Space"; empty text means no hotkey.
 */
using AIHub.Core.Models;

namespace AIHub.Core.Settings;

/// <summary>プロバイダーごとの設定。</summary>
public sealed record ProviderSettings(bool Enabled, string? Model, CodePermission Permission, string? WorkingDirectory);

/// <summary>背景。Id は組み込みの絵か "custom"。</summary>
public sealed record WallpaperSettings(string Id, string? CustomFile = null, int Blur = 16, int Dim = 20);

/// <summary>呼び出しキー。修飾キーのあとに最後のキー 1 つ。</summary>
public sealed record HotkeySetting(bool Enabled, bool Ctrl, bool Alt, bool Shift, string Key, bool Win = false)
{
    public static bool TryParse(string? text, out HotkeySetting hotkey)
    {
        hotkey = new HotkeySetting(false, false, false, false, "");
        if (string.IsNullOrWhiteSpace(text)) return true;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        bool ctrl = false, alt = false, shift = false, win = false;
        foreach (var modifier in parts[..^1])
        {
            switch (modifier.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win": win = true; break;
                default: return false;
            }
        }
        if (parts[^1].Length == 0) return false;
        hotkey = new HotkeySetting(true, ctrl, alt, shift, parts[^1], win);
        return true;
    }

    public override string ToString() => !Enabled ? "" : string.Concat(
        Ctrl ? "Ctrl+" : "", Alt ? "Alt+" : "", Shift ? "Shift+" : "", Win ? "Win+" : "", Key);
}
