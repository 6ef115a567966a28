namespace AIHub.Core.Web;

/// <summary>キャンバス上のパネル 1 枚の位置と大きさ。</summary>
public sealed record PanelRect(string Id, double X, double Y, double Width, double Height);
