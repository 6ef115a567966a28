/*
 * Declares the records the bridge hands around. HubServices bundles the core services the app
 * assembled. ProviderView, with its nested SetupView, KeyView and CliView, describes one provider
 * row for the screen.
 */
namespace AIHub.Core.Bridge;

/// 窓口が掴むcore側の部品。app が組み立てたサービスへの参照をまとめて運ぶ。
public sealed record HubServices(
    AIHub.Core.Settings.SettingsStore Settings,
    AIHub.Core.Settings.SecretStore Secrets,
    AIHub.Core.Chats.ChatStore Chats,
    AIHub.Core.Chats.ChatService ChatService,
    IProviderRegistryAdmin Providers,
    IDialogs Dialogs,
    AppPaths Paths,
    IUpdatesFacade Updates,
    // 設定が変わったときの通知（旧, 新）。任意・既定null。
    Action<AIHub.Core.Settings.HubSettings, AIHub.Core.Settings.HubSettings>? SettingsChanged = null);

/// プロバイダー一覧の1行。画面は State を見て出し分けをする。
public sealed record ProviderView(
    string Id, string Name, string Initials, string Color, string Kind, bool Enabled,
    string State,
    string Detail, string? Model, IReadOnlyList<string>? Models,
    KeyView? Key, CliView? Cli, string WorkingDir, string Permission,
    SetupView? Setup = null, string? Note = null);

/// <summary>
/// LoggedIn is nullable, so it can carry a third state besides true and false.
/// </summary>
public sealed record SetupView(bool Installed, bool? LoggedIn, string? Version, bool CanInstall);

/// <summary>
/// Only whether a key is set and its last four characters are carried, so the row holds no full
/// key.
/// </summary>
public sealed record KeyView(bool IsSet, string? Last4);
