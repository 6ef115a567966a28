/*
 * Limits how often updates pass: ShouldEmit returns true only once the minimum interval has gone
 * by since the last true result, timed by the injected TimeProvider.
 */
namespace AIHub.Core.Chats;

public sealed class DeltaThrottle
{
    private readonly TimeProvider _time;
    private readonly TimeSpan _min;
    private DateTimeOffset _last;

    public DeltaThrottle(TimeProvider time, TimeSpan minInterval)
    {
        _time = time;
        _min = minInterval;
        _last = DateTimeOffset.MinValue;
    }

    public bool ShouldEmit()
    {
        var now = _time.GetUtcNow();
        // MinValue means nothing has passed yet, so the first call is let through; a false result
        // leaves _last unchanged.
        if (_last != DateTimeOffset.MinValue && now - _last < _min)
            return false;
        _last = now;
        return true;
    }
}
