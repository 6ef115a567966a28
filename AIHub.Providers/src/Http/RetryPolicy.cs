/*
 * Decides whether a failed status is retried and how long to wait first.
 */
namespace AIHub.Providers.Http;

/// <summary>
/// Retry policy: 429 and 5xx are retryable, with the server's Retry-After capped.
/// </summary>
public static class RetryPolicy
{
    public static readonly TimeSpan MaxRetryAfter = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(3);

    /// <summary>Delay before retrying a failure; null = not retryable.</summary>
    public static TimeSpan? DelayFor(int status, TimeSpan? retryAfter)
    {
        if (status != 429 && status is not (>= 500 and <= 599))
            return null;
        // A server hint is used but capped: 5 s stays 5 s and 60 s becomes 20 s. With no hint the
        // wait is 3 s.
        return retryAfter is { } ra
            ? (ra > MaxRetryAfter ? MaxRetryAfter : ra)
            : DefaultDelay;
    }
}
