namespace SlideDeckManager.Services;

using Sdm.Shared;
using SlideDeckManager.Models;

/// <summary>
/// Checks the download server's version.json (see Sdm.Shared.Updates) and keeps
/// the result around for the UI. The server location and whether to check at
/// all come from the app's config.
/// </summary>
public sealed class UpdateService
{
    private readonly AppState _s;
    private readonly UiTimer _timer = new() { Interval = TimeSpan.FromMinutes(10) };

    /// <summary>This manager's version: the assembly's own version, shown in Settings and the update tab.</summary>
    public static string Version => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Last check result; null until the first check.</summary>
    public UpdateCheckResult? Last { get; private set; }
    public event Action? Changed;
    public bool Busy { get; private set; }
    public bool Available => Last is { Available: true };

    public UpdateService(AppState s)
    {
        _s = s;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // First check shortly after startup, when nothing else is running.
        var first = new UiTimer { Interval = TimeSpan.FromSeconds(20) };
        first.Tick += (_, _) => { first.Stop(); Tick(); };
        first.Start();
    }

    private void Tick()
    {
        var c = _s.Config;
        // Busy stops a timer tick from starting a second check while one is in progress.
        if (!c.CheckForUpdates || Busy) return;
        // Skip when the last check is recent and a result is at hand.
        if (c.LastUpdateCheck is { } last && DateTime.Now - last < Updates.AutoInterval && Last != null) return;
        _ = CheckAsync();
    }

    public async Task<UpdateCheckResult> CheckAsync()
    {
        Busy = true;
        try
        {
            // Only a result without an error updates the room client version; a failed check still
            // records its time below.
            var result = await Updates.CheckAsync(_s.Config.UpdateUrl, Component, Version);
            Last = result;
            if (result.Error == null)
            {
                // The newest room client version is known now too.
                RoomVm.LatestRoomClientVersion = result.Latest;
                foreach (var vm in _s.Rooms) vm.RefreshClientText();
            }
            _s.Config.LastUpdateCheck = DateTime.Now;
            // A failed config save is ignored so the check result is still returned.
            try { _s.Config.Save(); } catch { }
            return result;
        }
        finally { Busy = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// Which file this manager updates from the download server — the
    /// version.json component name.
    /// </summary>
    public static string Component { get; set; } = "manager-win";

    public Task<string> DownloadAsync(IProgress<double>? progress)
    {
        // Needs a prior successful CheckAsync that returned a file; otherwise it throws at once.
        var file = Last?.File ?? throw new InvalidOperationException("Check for updates first.");
        return Updates.DownloadAsync(_s.Config.UpdateUrl, file, Updates.TempFolder("SlideDeckManager"), progress);
    }
}
