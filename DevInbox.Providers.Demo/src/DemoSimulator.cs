namespace DevInbox.Providers.Demo;

/// <summary>
/// Background simulation: after 20-40 s (on the injected clock) new data
/// arrives and the affected provider raises its change event, so channel,
/// queue and flags light up on their own.
/// </summary>
public sealed class DemoSimulator : IDisposable
{
    private readonly DemoDataStore _store;
    private readonly TimeProvider _time;
    private readonly DemoMailProvider _mail;
    private readonly DemoFeedProvider _feeds;
    private readonly DemoTodoistProvider _todoist;
    private readonly Random _random = new();

    private System.Threading.ITimer? _timer;

    public DemoSimulator(
        DemoDataStore store,
        TimeProvider time,
        DemoMailProvider mail,
        DemoFeedProvider feeds,
        DemoTodoistProvider todoist)
    {
        _store = store;
        _time = time;
        _mail = mail;
        _feeds = feeds;
        _todoist = todoist;
    }

    public void Start()
    {
        if (_timer is null)
        {
            // One-shot timer with an infinite period; Tick rearms it. Calling Start again does
            // nothing while a timer exists.
            _timer = _time.CreateTimer(_ => Tick(), null, NextDelay(),
                System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Simulates one new arrival and rearms the timer. Public for tests.</summary>
    public void Tick()
    {
        string changed = _store.SimulateArrival();

        if (changed == DemoMailProvider.ProviderId)
            _mail.RaiseChanged(changed);
        else if (changed == DemoTodoistProvider.ProviderId)
            _todoist.RaiseChanged(changed);
        else
            _feeds.RaiseChanged(changed);

        // Rearms with a new random delay. If Tick runs before Start, no timer exists and nothing
        // is scheduled.
        _timer?.Change(NextDelay(), System.Threading.Timeout.InfiniteTimeSpan);
    }

    public void Dispose() => _timer?.Dispose();

    /// <summary>
    /// Next(21) yields 0 to 20, so the delay is 20 to 40 s inclusive.
    /// </summary>
    private TimeSpan NextDelay() => TimeSpan.FromSeconds(20 + _random.Next(21));
}
