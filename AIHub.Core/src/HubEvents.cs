/*
 * Names the events sent to the screen and declares two contracts. IHubEvents publishes an event by
 * its string name with any data. IProviderRegistry looks providers up by id or lists them all.
 */
using AIHub.Core.Models;

namespace AIHub.Core;

/// <summary>標準イベントの名前。</summary>
public static class HubEventNames
{
    public const string ProviderStatus = "provider.status";
    public const string ReplyStarted = "reply.started";
    public const string ReplyDelta = "reply.delta";
    public const string ReplyStep = "reply.step";
    public const string ReplyDone = "reply.done";
    public const string ReplyError = "reply.error";
    public const string ChatUpdated = "chat.updated";
    public const string Notice = "notice";
    public const string UpdatesStatus = "updates.status";
    /// <summary>ホットキーが押された。</summary>
    public const string HotkeyPressed = "hotkey.pressed";
    /// <summary>新しいチャットを開かせる。</summary>
    public const string UiNewChat = "ui.newChat";
}

/// <summary>イベントを名前とデータで発行する口。</summary>
public interface IHubEvents
{
    /// <summary>
    /// Data is untyped and may be null, so publisher and receiver must agree on its shape for each
    /// event name.
    /// </summary>
    void Publish(string name, object? data);
}

/// <summary>プロバイダーの登録簿。id で引くか、全件を返す。</summary>
public interface IProviderRegistry
{
    IAiProvider Get(string id);
    IReadOnlyList<IAiProvider> All { get; }
}
