using AIHub.Core.Settings;

namespace AIHub.Providers.ChatGptPlan;

/// <summary>
/// プランのサインインで持つトークン一式。鍵の物置に包んで置く。
/// </summary>
public sealed record PlanSession(
    string HostId,
    string? ClientId = null,
    string? AccessToken = null,
    string? RefreshToken = null,
    string? IdToken = null,
    DateTimeOffset ExpiresAt = default,
    string? Account = null);
