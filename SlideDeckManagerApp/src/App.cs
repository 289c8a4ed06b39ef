/*
 * Connects the portable core to Avalonia and then starts the desktop app. WireCore sets the
 * platform layer, the UI-thread dispatch hooks, the brush lookups and the update component. It has
 * to run before AppState is created, both in the designer preview path and in desktop startup. On
 * the desktop, startup either builds the shared static State and the MainWindow, or puts an error
 * dialog in the main window's place. Because closing the main window ends the app, that dialog's
 * Quit button shuts the program down.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using SlideDeckManager;
using SlideDeckManager.App;
using SlideDeckManager.Models;
using SlideDeckManager.Platform;
using SlideDeckManager.Services;
using static System.Console;
using static System.IO.File;
using static System.IO.Path;
using static System.Runtime.InteropServices.RuntimeInformation;
using static SlideDeckManager.App.Dlg;
using static SlideDeckManager.App.ImageLoader;
using static SlideDeckManager.Models.UiBrushes;
using static SlideDeckManager.Platform.IPlatform;

namespace SlideDeckManager.App;

public class App : Application
{
    /// <summary>
    /// Set by StartForPreview or by desktop startup. It stays unset when another copy is already
    /// running, and it may stay unset when building the state throws.
    /// </summary>
    public static AppState State { get; private set; } = null!;
    /// <summary>
    /// Read once during startup. When true, the update is recorded in the state's log.
    /// </summary>
    public static bool JustUpdated { get; set; }
    /// <summary>
    /// When true, startup shows only an "Already running" dialog and never creates State or Main.
    /// </summary>
    public static bool AlreadyRunning { get; set; }
    public static App Current => (App)Application.Current!;
    /// <summary>
    /// Stays null when startup shows an error dialog instead, which is why the unhandled-exception
    /// handler checks it.
    /// </summary>
    public MainWindow Main { get; private set; } = null!;

    /// <summary>
    /// Wires the core and creates the state without building a window, for the designer's previews.
    /// </summary>
    public static void StartForPreview()
    {
        // The core seams are set before the state is constructed, in the same order the desktop
        // startup uses.
        WireCore();
        State = new AppState();
    }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Points the portable core's UI seams at this toolkit. Split out of
    /// <see cref="OnFrameworkInitializationCompleted"/> so the Avalonia designer can create the
    /// parts it previews without ever building a window.
    /// </summary>
    public static void WireCore()
    {
        // Off Windows the program runs its macOS layer.
        IPlatform.Current = OperatingSystem.IsWindows() ? new WindowsPlatform() : new MacPlatform();
        // Post queues the action and returns, while Invoke waits until the action has run.
        Ui.Post = a => Dispatcher.UIThread.Post(a);
        Ui.Invoke = a =>
        {
            // When the caller is already on the UI thread, the action runs inline, so Invoke never
            // dispatches to its own thread.
            if (Dispatcher.UIThread.CheckAccess()) a();
            else Dispatcher.UIThread.Invoke(a);
        };
        // The theme is the single source of truth for named brushes.
        UiBrushes.Resolve = key => Application.Current?.FindResource(key) as IBrush;
        // Each hex string is parsed once and cached in HexBrushes, ignoring case, and a missing
        // '#' is added, so "1e90ff" and "#1E90FF" share one brush. Unparsable input gets a fixed
        // fallback colour, and that fallback is cached under the bad key too.
        UiBrushes.FromHexResolver = (string hex) => HexBrushes.GetOrAdd(hex, h =>
        {
            try { return new ImmutableSolidColorBrush(Color.Parse(h.StartsWith('#') ? h : "#" + h)); }
            catch { return new ImmutableSolidColorBrush(Color.Parse("#5A626C")); }
        });
        // macOS builds choose an arm64 or x64 component from the CPU architecture, and every other
        // OS is treated as Windows.
        UpdateService.Component = OperatingSystem.IsMacOS()
            ? OSArchitecture == Architecture.Arm64 ? "manager-mac-arm64" : "manager-mac-x64"
            : "manager-win";
    }

    private static readonly ConcurrentDictionary<string, IBrush> HexBrushes = new(StringComparer.OrdinalIgnoreCase);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime is wired here. Any other lifetime falls straight
        // through to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            WireCore();
            // Whatever window is MainWindow, the error dialog included, ends the app when it
            // closes.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Say something instead of looking frozen; keep running.
            Dispatcher.UIThread.UnhandledException += (_, e) =>
            {
                // Marking the exception handled keeps the app alive. The message box is only shown
                // once a main window exists, and its task is not awaited.
                e.Handled = true;
                if (Main != null)
                    _ = Info(Main, "Something went wrong", e.Exception.Message, Kind.Danger);
            };
            if (AlreadyRunning)
            {
                ShowStartupError(desktop, "Already running",
                    "Slide Deck Manager is already open on this computer. Only one copy can run at a"
                    + " time, so the deck list stays in step.");
            }
            else
            {
                try
                {
                    // An exception from building either the state or the window lands in the
                    // catch, which replaces the main window with an error dialog.
                    State = new AppState();
                    Main = new MainWindow();
                    desktop.MainWindow = Main;
                    // State only exists here, so the cleanup has to be registered here.
                    desktop.Exit += (_, _) => State?.Shutdown();
                    if (JustUpdated) State.Log("Updated", "", "", $"Now running version {UpdateService.Version}");
                }
                catch (Exception ex)
                {
                    // Points the user to config.json in the platform's app-data folder.
                    ShowStartupError(desktop, "Couldn't open the library",
                        ex.Message + "\n\nCheck the library folder in "
                        + Path.Combine(IPlatform.Current.AppDataFolder, "config.json") + ".");
                }
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void ShowStartupError(IClassicDesktopStyleApplicationLifetime desktop, string title, string message)
    {
        // The dialog has no cancel button, and Quit only closes the window, which as MainWindow
        // ends the app.
        var w = Dlg.Build(title, message, Kind.Warning, "Quit", null, out var ok);
        ok.Click += (_, _) => w.Close();
        desktop.MainWindow = w;
    }
}
