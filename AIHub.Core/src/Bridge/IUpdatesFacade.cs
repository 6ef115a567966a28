/*
 * Exposes the last known update state, a fresh check, and applying a pending app update.
 */
namespace AIHub.Core.Bridge;

/// <summary>更新の確認と適用の窓口。</summary>
public interface IUpdatesFacade
{
    UpdatesView Current { get; }
    Task<UpdatesView> CheckNowAsync();
    bool ApplyAppUpdate();
}
