namespace IxdeTro.Core.Engine;

/// <summary>
/// Simple token bucket shared by all workers; bytes/second. 0 => unlimited.
/// Uses a short bounded sleep (no background timer) so stopping is instant.
/// The limit can be changed at runtime via <see cref="LimitBytesPerSec"/>, which resets
/// the bucket so an in-flight wait never overshoots the new ceiling.
/// </summary>
public sealed class SpeedLimiter
{
    private readonly object _lock = new();
    private long _bytesPerSecond;
    private double _tokens;
    private long _lastTicks = Environment.TickCount64;

    public SpeedLimiter(long bytesPerSecond = 0) => _bytesPerSecond = bytesPerSecond;

    public long LimitBytesPerSec
    {
        // Interlocked.Read keeps the 64-bit read atomic outside the lock.
        get => Interlocked.Read(ref _bytesPerSecond);
        set
        {
            lock (_lock)
            {
                _bytesPerSecond = Math.Max(0, value);
                // Clearing tokens drops any credit or debt earned under the old limit.
                _tokens = 0;
                _lastTicks = Environment.TickCount64;
            }
        }
    }

    /// <summary>
    /// Accounts <paramref name="bytes"/> as sent and, if over budget,
    /// returns a delay to apply before continuing (completed at once when within budget or unlimited).
    /// </summary>
    public ValueTask ConsumeAsync(int bytes, CancellationToken ct)
    {
        TimeSpan delay;
        lock (_lock)
        {
            long bps = _bytesPerSecond;
            if (bps <= 0) return ValueTask.CompletedTask; // unlimited

            long now = Environment.TickCount64;
            // The refill is capped at one second's worth. At 1000 B/s, 500 ms elapsed adds 500
            // tokens.
            _tokens = Math.Min(bps, _tokens + (now - _lastTicks) * bps / 1000.0);
            _lastTicks = now;
            // Tokens may go negative, and the debt carries into later calls.
            _tokens -= bytes;

            if (_tokens >= 0) return ValueTask.CompletedTask;
            // At 1000 B/s, -3000 tokens would mean 3000 ms, capped at 2000.
            delay = TimeSpan.FromMilliseconds(Math.Min(2000, (-_tokens) * 1000.0 / bps));
        }
        return new ValueTask(Task.Delay(delay, ct));
    }
}
