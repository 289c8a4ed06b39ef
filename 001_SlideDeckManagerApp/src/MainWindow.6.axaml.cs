using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SlideDeckManager.Core;

namespace SlideDeckManager.App;

// One card per room machine (main or backup).
public class RoomCard
{
    public string RoomName { get; set; } = "";
    public string Host { get; set; } = "";
    public int Start { get; set; }
    public int QueueCount { get; set; }
    public int BackupQueueCount { get; set; }
    public DateTime? LastChecked { get; set; }
    public string Note { get; set; } = "";
    public bool IsBackup { get; set; }

    public string Name => IsBackup ? $"{RoomName} (backup)" : RoomName;

    /// <summary>
    /// Start is shown one-based, so Start 0 reads "due 1". The backup suffix appears only when the
    /// backup queue is longer: QueueCount 3 and BackupQueueCount 5 give " (+2 backup)".
    /// </summary>
    public string ConvertText => "due " + (Start + 1) + "  ·  " + QueueCount + " queued"
        + (BackupQueueCount > QueueCount ? " (+" + (BackupQueueCount - QueueCount) + " backup)" : "");

    public string CheckedText => LastChecked == null
        ? "never checked; use Refresh all"
        : "checked " + LastChecked.Value.ToString("PP h:mm tt");

    /// <summary>
    /// Note has a public setter and can be set to null; this keeps the card's visibility binding
    /// seeing an empty string instead.
    /// </summary>
    public string NoteText => Note ?? "";
}

public partial class MainWindow : Window
{
    private List<DeckEntry> allDecks = new();
    private bool loadingDecks;
    private LogRow[] logRowsCache = Array.Empty<LogRow>();
    // Rooms as read from the room machines, plus their backup copies (each drawn as a second card).
    private List<RoomSummary> roomsCache = new();
    /// <summary>
    /// Starts empty, so no deck counts as checked until a check result replaces it.
    /// </summary>
    private CheckedState checkedState = CheckedState.Empty;
    private RoomSlot[] lastSlots = Array.Empty<RoomSlot>();
    private int logFingerprint = int.MinValue;

    public MainWindow()
    {
        InitializeComponent();
        // Sort by a computed key (Start, etc.) is done in FillLogList; the header just triggers a re-fill.
        LogGrid.Sorting += (_, e) => { e.Handled = true; FillLogList(); };
        NoProxy.RelaxProxy();
        ShowReadme();
        RefreshSemesterChoice();
        LoadOpenFolder();
        CleanupStalePreviews();
        StartCenter();
        // Keep the previously selected deck while the collection is refreshed in the background.
        _ = LoadDecksAsync(preserveSelection: true);
        // Fire-and-forget: an update check that finds nothing or returns late leaves the window
        // usable.
        _ = CheckForUpdatesAsync();
        AutoSyncCenter();
        ScheduleSleepWake();
    }

    // Friendly message when this copy is out of date.
    private async Task CheckForUpdatesAsync()
    {
        // The check runs off the UI thread so startup isn't held up. A null result means there is
        // nothing to offer, and the button stays hidden.
        var info = await Task.Run(() => Updater.CheckForUpdate());
        if (info == null) return;
        UpdateAvailableButton.IsVisible = true;
        // Release notes that start with "beta", in any letter case, mark a beta build.
        UpdateAvailableButton.Content = info.Notes.StartsWith("beta", StringComparison.OrdinalIgnoreCase)
            ? "Beta " + info.Version + " available"
            : "Update available (version " + info.Version + ")";
        ToolTip.SetTip(UpdateAvailableButton, info.Notes + "\n\nClick to download and install it.");
    }

    private async void UpdateAvailable_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // A beta machine keeps getting beta builds; a regular machine asks for the regular channel.
            var info = await Task.Run(() => Updater.CheckForUpdate(stable: !Updater.CurrentVersion.Contains("-")));
            if (info == null) { ShowInfo("Update", "You already have the latest version."); return; }
            bool ok = await Confirm("Download and install version " + info.Version + "? The manager will close and reopen.", "Update");
            if (!ok) return;
            string log = await RunNo(() => Updater.DownloadAndInstall(info));
            ShowInfo("Update", log + "\n\nClick Yes below to close and reopen if it has not relaunched by itself.",
                cancelText: "No, not yet");
            // The installer output is logged before the process exits, so it is recorded even when
            // the relaunch happens on its own.
            AppendLog(log);
            Environment.Exit(0);
        }
        catch (Exception ex) { ShowInfo("Update failed", ex.Message); }
    }
}
