namespace SlideDeckManager.Services;

/// <summary>
/// The UI thread, seen from the portable core. The app points these at its toolkit; the
/// defaults run inline, so the core also works with no UI at all.
/// </summary>
public static class Ui
{
    /// <summary>Run on the UI thread without waiting.</summary>
    public static Action<Action> Post { get; set; } = a => a();
    /// <summary>Run on the UI thread and wait for it.</summary>
    public static Action<Action> Invoke { get; set; } = a => a();
}

/// <summary>
/// A repeating timer whose Tick is raised on the UI thread (through Ui.Post), so handlers may
/// touch bound collections and rely on the single-thread model. The first tick comes one Interval
/// after Start. Running timers are kept referenced, so a timer held only in a local keeps firing.
/// </summary>
public sealed class UiTimer
{
    private static readonly HashSet<UiTimer> Running = new();
    private Timer? _timer;
    private bool _running;

    public TimeSpan Interval { get; set; }
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        _running = true;
        lock (Running) Running.Add(this);
        _timer = new Timer(_ => Ui.Post(() => { if (_running) Tick?.Invoke(this, EventArgs.Empty); }),
            null, Interval, Interval);
    }

    /// <summary>May be called from a Tick handler; ticks already posted are dropped.</summary>
    public void Stop()
    {
        _running = false;
        _timer?.Dispose();
        _timer = null;
        lock (Running) Running.Remove(this);
    }
}
