/*
 * Drives web panels addressed by a string id, with one call per action. SetLayout places all
 * panels at once from one list of rectangles.
 */
namespace AIHub.Core.Web;

/// <summary>
/// Web パネルのホスト。各シェルが実装します。
/// </summary>
public interface IWebPanelHost
{
    void Navigate(string id, string url);
    void Reload(string id);
    void Back(string id);
    void SetLayout(IReadOnlyList<PanelRect> panels);
    void CopyToClipboard(string text);
    /// <summary>パネルの外で URL を開く。成功で true。</summary>
    Task<bool> OpenExternalAsync(string id, string url);
}
