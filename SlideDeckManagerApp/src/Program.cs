using System;
using System.Linq;
using Avalonia;
using Sdm.Shared;

namespace SlideDeckManager.App;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        App.JustUpdated = OperatingSystem.IsWindows()
            ? WindowsSelfUpdate.HandleStartup(args)
            : args.Contains("--after-update");

        // Windows restart-manager re-launches apps after an install/update with
        // no arguments, so a version check isn't enough: also warn whenever
        // another instance is already running.
        string mutexName = OperatingSystem.IsWindows()
            ? "Local\\SlideDeckManager.Instance"
            : "SlideDeckManager.Instance";
        using var instance = new System.Threading.Mutex(true, mutexName, out bool created);
        if (!created)
            App.AlreadyRunning = true;

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Avalonia also uses this for previewer and headless runs
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .With(new Avalonia.MacOSPlatformOptions { ShowInDock = true }) // a manager app, not a menu bar one
        .With(new Avalonia.Win32PlatformOptions
        {
            // WGL's swap/present calls execute on this UI thread; any OpenGL
            // driver block can hang the manager. Software rendering keeps
            // Alt-Tab and app shutdown under the app's own control.
            RenderingMode = new[] { Avalonia.Win32RenderingMode.Software }
        })
        .LogToTrace();
}
