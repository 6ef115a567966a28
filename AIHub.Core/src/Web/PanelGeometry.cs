/*
 * Screen geometry for windows opened beside the hub, in device pixels. PlaceBeside picks the free
 * strip of the work area on the roomier side of the hub window, spanning the hub's height.
 */
namespace AIHub.Core.Web;

/// <summary>画面上の矩形（ピクセル）。</summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
}

public static class PanelGeometry
{
    /// <summary>
    /// ハブの右か左の空き（広い方）を返す。幅が minWidth に満たなければ null。
    /// For example, a hub at x 0–1000 on a 2560-wide work area gives the strip x 1000–2560.
    /// </summary>
    public static PixelRect? PlaceBeside(PixelRect window, PixelRect work, int minWidth)
    {
        var right = work.Right - window.Right;
        var left = window.X - work.X;
        var width = Math.Max(right, left);
        if (width < minWidth) return null;
        var top = Math.Max(window.Y, work.Y);
        var bottom = Math.Min(window.Bottom, work.Bottom);
        if (bottom <= top) return null;
        return new PixelRect(right >= left ? window.Right : work.X, top, width, bottom - top);
    }
}
