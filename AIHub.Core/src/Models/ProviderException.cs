/*
 * Carries a provider failure as an exception holding the provider id, a shared error code, a
 * log-only detail and an optional HTTP status. The base Message embeds Detail, for example "p1:
 * RateLimited (body)", so Message holds the same log-only text.
 */
using System;

namespace AIHub.Core.Models;

/// <summary>
/// Provider の Ask が投げる型。<para/>
/// Host の try/catch は <b>この型だけ</b>を見て、案内の分け方を決める。
/// 画面に出す「やさしい文」をここに持たせると、コード（どの Provider でも同じ）が
/// 画面に染み出して、境界線を自分で壊すことになる。
/// </summary>
public sealed class ProviderException(
    string providerId, ProviderErrorCode code, string detail = "", int? httpStatus = null)
    : Exception($"{providerId}: {code} ({detail})")
{
    public string ProviderId { get; } = providerId;
    public ProviderErrorCode Code { get; } = code;

    /// <summary>
    /// stderr 末尾など。<b>画面には絶対に出さない</b>。ログにだけ書く。
    /// </summary>
    public string Detail { get; } = detail;

    /// <summary>
    /// HTTP の状態コード（HTTP系の Provider が入れる）。
    /// サブスク（CLI）の Provider では入らない。
    /// </summary>
    public int? HttpStatus { get; } = httpStatus;
}
