namespace AIHub.Providers.CodexAppServer;

/// <summary>
/// app-server 側のイベントの基底型。
/// </summary>
public abstract record AppServerEvent;
