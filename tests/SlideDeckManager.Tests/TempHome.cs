using SlideDeckManager.Platform;
using SlideDeckManager.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlideDeckManager.Tests;

/// <summary>
/// Each test gets its own HOME, so config.json and the library start empty, and the platform
/// the program picks (App.WireCore). Timers stay quiet: tests drive the services themselves.
/// </summary>
public abstract class TempHome : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("sdm-test-").FullName;
    readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    AppState? _state;

    protected TempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        IPlatform.Current = OperatingSystem.IsWindows() ? new WindowsPlatform() : new MacPlatform();
        Ui.Post = _ => { };
    }

    /// <summary>The program's state, made on first use.</summary>
    protected AppState S => _state ??= new AppState();

    protected string Folder(string name) => Directory.CreateDirectory(Path.Combine(Home, name)).FullName;

    public void Dispose()
    {
        _state?.Shutdown();
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        try { Directory.Delete(Home, true); } catch { }
    }
}
