namespace AIHub.Core.Models;

/// <summary>Exe → 画面</summary>
public sealed record ProviderStatus(
    ProviderState State,
    string? Detail = null,
    ProviderErrorCode? Error = null);
