/// <summary>
/// 令牌校验失败的简单限流：60 秒内同一来源的失败次数达到上限就先拒绝。
/// </summary>
internal sealed class AuthGuard
{
    private readonly int _limitPerMinute;
    /// <summary>
    /// Failure times per key in Unix seconds, oldest first; old entries are dropped only when
    /// IsLimited reads the queue.
    /// </summary>
    private readonly Dictionary<string, Queue<long>> _failures = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public AuthGuard(int limitPerMinute)
    {
        // Zero or negative limits become 1, so a single recent failure blocks.
        _limitPerMinute = Math.Max(1, limitPerMinute);
    }

    public bool IsLimited(string key)
    {
        lock (_gate)
        {
            if (!_failures.TryGetValue(key, out var q)) return false;
            // With limit 5 and failures at t=100..104, the key stays limited until t=161, when 100
            // falls below the cutoff.
            var cutoff = DateTimeOffset.Now.ToUnixTimeSeconds() - 60;
            while (q.Count > 0 && q.Peek() < cutoff) q.Dequeue();
            return q.Count >= _limitPerMinute;
        }
    }

    public void RegisterFailure(string key)
    {
        lock (_gate)
        {
            if (!_failures.TryGetValue(key, out var q)) { q = new Queue<long>(); _failures[key] = q; }
            q.Enqueue(DateTimeOffset.Now.ToUnixTimeSeconds());
        }
    }
}
