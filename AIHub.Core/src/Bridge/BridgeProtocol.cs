/*
 * Declares the contracts that the shells implement for the bridge. IDialogs covers OS dialogs,
 * opening URLs and a login console. IProviderRegistryAdmin extends the provider registry with
 * refreshing, building views, validating keys, listing models and setup actions.
 */
namespace AIHub.Core.Bridge;

/// <summary>フォルダー・画像の選択や URL を開く操作といった OS の対話。
/// 実装は各シェルが持ちます。</summary>
public interface IDialogs
{
    /// <summary>フォルダー選択ダイアログを出し、選ばれたパスを返します
    /// （取消のときは null）。</summary>
    Task<string?> PickFolderAsync();

    /// <summary>画像ファイルの選択ダイアログを出し、選ばれたパスを返します
    /// （取消のときは null）。</summary>
    Task<string?> PickImageAsync();

    /// <summary>既定のブラウザーで URL を開く。</summary>
    void OpenUrl(string url);

    /// <summary>claude CLI のログイン用コンソールを開く。</summary>
    void OpenLoginConsole(string claudePath);
}

/// <summary>登録簿の管理用の口。</summary>
public interface IProviderRegistryAdmin : IProviderRegistry
{
    Task RefreshAsync(CancellationToken ct);
    IReadOnlyList<ProviderView> Views();
    ProviderView ViewOf(string id);

    Task<IReadOnlyList<string>> ValidateKeyAsync(string providerId, string key, CancellationToken ct);
    Task<IReadOnlyList<string>> ListModelsAsync(string providerId, CancellationToken ct);
    /// <summary>
    /// Returns a plain bool at once, unlike the other setup actions here, which return tasks.
    /// </summary>
    bool TryStartOllama();
    /// <summary>claude CLI のパス。見つからないときは null。</summary>
    string? ClaudeCodePath { get; }
    /// <summary>プロバイダーのサイト（which）の URL を返す。</summary>
    string? SiteUrl(string providerId, string which);
    Task LoginAsync(string providerId, CancellationToken ct);
    Task InstallAsync(string providerId, CancellationToken ct);
}
