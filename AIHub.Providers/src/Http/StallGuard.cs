/*
 * Wraps an async stream so that only the wait for each next item is bounded by an idle limit, not
 * the whole stream. Each pass races MoveNextAsync against a delay tied to its own linked token. If
 * the delay wins, the shared guard token cancels the source enumerator and the pending move is
 * drained. A caller cancel then surfaces as OperationCanceledException; otherwise a
 * ProviderException with Stalled is thrown.
 */
using System.Runtime.CompilerServices;
using AIHub.Core.Models;

namespace AIHub.Providers.Http;

// 本文の受け取りが一定時間止まったら切る。
//
// - HttpCompletionOption.ResponseHeadersRead で返る時点には本文の受け取りは始まっていない。
//   ヘッダが届いて本文が来ない応答をそのまま読み始めると、全体のキャンセルなしでは永遠に戻らない。
// - CancellationTokenSource.CancelAfter は全体を一定秒数で切るので、応答が長い生成では途中で切れる。
//   ここでは次の要素を待つ時間にだけ上限を置き、毎回の待機を後始末する。
public static class StallGuard {
    public static async IAsyncEnumerable<T> WithIdleTimeout<T>(
        this IAsyncEnumerable<T> source, TimeSpan idle, string providerId,
        [EnumeratorCancellation] CancellationToken ct, TimeProvider? time = null) {
        using var guard = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var enumerator = source.GetAsyncEnumerator(guard.Token);
        var fired = false;
        try {
            while (true) {
                // A fresh linked source per item lets the delay be cancelled as soon as the item
                // arrives, so no timer outlives its wait.
                using var idleGuard = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var nextTask = enumerator.MoveNextAsync().AsTask();
                var wait = Task.Delay(idle, time ?? TimeProvider.System, idleGuard.Token);
                var completed = await Task.WhenAny(nextTask, wait).ConfigureAwait(false);
                if (!ReferenceEquals(completed, nextTask)) {
                    // A delay that ended because the caller cancelled surfaces as
                    // OperationCanceledException rather than as a timeout.
                    fired = !ct.IsCancellationRequested;
                    await guard.CancelAsync().ConfigureAwait(false);
                    try {
                        // Awaiting the cancelled move lets the source settle before the finally
                        // block disposes the enumerator.
                        await nextTask.ConfigureAwait(false);
                    } catch (OperationCanceledException) { }
                    ct.ThrowIfCancellationRequested();
                    throw new ProviderException(providerId, ProviderErrorCode.Stalled);
                }
                await idleGuard.CancelAsync().ConfigureAwait(false);
                if (!await nextTask.ConfigureAwait(false)) break;
                yield return enumerator.Current;
            }
        } finally {
            // fired is set only on a stall, so a normal end or a caller cancel takes the plain
            // disposal path.
            if (fired && guard.IsCancellationRequested) {
                // 読み取り途中で止めた列挙子の後始末は例外を出しうるので無視する。
                try {
                    await enumerator.DisposeAsync().ConfigureAwait(false);
                } catch (InvalidOperationException) { }
            } else {
                await enumerator.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
