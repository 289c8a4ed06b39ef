using SlideDeckManager.Models;
using SlideDeckManager.Platform;
using SlideDeckManager.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlideDeckManager.Tests;

/// <summary>
/// Each test gets its own HOME and temp folder, so config.json and the library start empty, and the platform
/// the program picks (App.WireCore). Timers stay quiet: tests drive the services themselves.
/// </summary>
public abstract class TempHome : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("sdm-test-").FullName;
    readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME"), _oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
    AppState? _state;

    protected TempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("TMPDIR", Home);
        IPlatform.Current = OperatingSystem.IsWindows() ? new WindowsPlatform() : new MacPlatform();
        Ui.Post = _ => { };
        Ui.Invoke = a => a();
    }

    /// <summary>The program's state, made on first use.</summary>
    protected AppState S => _state ??= new AppState();

    protected string Folder(string name) => Directory.CreateDirectory(Path.Combine(Home, name)).FullName;

    /// <summary>A speaker's file, made in the test.</summary>
    protected string File(string name, string content = "deck")
    {
        var path = Path.Combine(Folder("usb"), name);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    /// <summary>A room added as Settings saves it; its path is a local folder.</summary>
    protected RoomConfig AddRoom(string name, Action<RoomConfig>? set = null)
    {
        var cfg = S.Config.Clone();
        var room = new RoomConfig { Name = name, Path = Folder("rooms/" + name) };
        set?.Invoke(room);
        cfg.Rooms.Add(room);
        S.ApplyConfig(cfg);
        return S.Config.Room(room.Id)!;
    }

    /// <summary>Imports one file into a room and waits for its preview.</summary>
    protected async Task<Deck> Import(string path, RoomConfig room)
    {
        var deck = (await S.ImportAsync([path], room.Id)).Single();
        await PreviewsDone(S);
        return deck;
    }

    /// <summary>Waits for a state; the send pump is kicked twice a second, as the app's timer would.</summary>
    protected async Task Until(Func<bool> done, int seconds = 30)
    {
        for (var (end, n) = (DateTime.Now.AddSeconds(seconds), 0); !done(); await Task.Delay(50))
        {
            if (DateTime.Now > end) throw new TimeoutException();
            if (++n % 10 == 0) _state?.Sender.Kick();
        }
    }

    /// <summary>Waits until no deck's preview is waiting or being made.</summary>
    protected Task PreviewsDone(AppState s) => Until(() => s.Decks.All(d => d.PreviewState is not ("Pending" or "Working")));

    public void Dispose()
    {
        _state?.Shutdown();
        // What a test leaves running (timers, a preview thread) stays off any window's thread.
        Ui.Post = _ => { };
        Ui.Invoke = a => a();
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Environment.SetEnvironmentVariable("TMPDIR", _oldTemp);
        try { Directory.Delete(Home, true); } catch { }
    }
}
