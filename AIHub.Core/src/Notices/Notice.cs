namespace AIHub.Core.Notices;

/// <summary>通知に添える操作。</summary>
public sealed record NoticeAction(string Id, string Label);

/// <summary>画面に出す 1 件の通知。</summary>
public sealed record Notice(
    string Code,
    string Text,
    IReadOnlyList<NoticeAction> Actions,
    string? ProviderId = null);
