/*
 * Shows the latest update-check result, lets the user check again, and downloads and installs a
 * newer version before closing the app. The constructor shows the shared updater's cached result,
 * then checks once the window opens if asked to or if nothing is cached. Show sets every visible
 * control from one result, including a list of Room Clients behind the latest version. A busy flag
 * set by SetWorking disables the buttons and blocks closing while a check or download runs.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Sdm.Shared;
using SlideDeckManager.Services;

namespace SlideDeckManager.App.Views;

/// <summary>Tells the user a new version is available, and installs it.</summary>
public partial class UpdateWindow : Window
{
    static AppState S => App.State;
    /// <summary>
    /// While true, OnClosing cancels every close request, including the window's own.
    /// </summary>
    bool _working;

    public UpdateWindow() => InitializeComponent();

    public UpdateWindow(bool checkNow) : this()
    {
        SourceText.Text = "Updates come from " + Updates.NormaliseBase(S.Config.UpdateUrl) +
            " and are checked against their SHA-256 checksum before installing.";
        Show(S.Updater.Last);
        Opened += async (_, _) =>
        {
            // Runs after the window is open, so the busy state shows in a visible window.
            if (checkNow || S.Updater.Last is null) await CheckAsync();
        };
    }

    async Task CheckAsync()
    {
        SetWorking(true, "Checking for updates…");
        var result = await S.Updater.CheckAsync();
        SetWorking(false);
        Show(result);
    }

    void Show(UpdateCheckResult? r)
    {
        StatusText.Text = r is null ? $"This is version {UpdateService.Version}." : r.Summary;
        // The update button and release notes appear only for a result that reports a newer
        // version.
        var newer = r is not null && r.Available;
        UpdateButton.IsVisible = newer;
        UpdateButton.Content = newer ? $"Update to {r!.Latest}" : "Update now";

        var notes = newer ? r!.Notes : null;
        NotesBox.Text = notes ?? "";
        NotesBox.IsVisible = NotesHeading.IsVisible = !string.IsNullOrWhiteSpace(notes);

        // Room Client installs that are older than the latest version.
        var latest = r?.Latest;
        // Each room yields its main and backup client, and missing clients are dropped. Each is
        // compared with the latest version, or with the running version when no result exists. A
        // backup client on 2.0 in room "Lab" is listed as "Lab (backup) 2.0".
        var behind = S.Rooms
            .SelectMany(room => new[] { (room.Name, Suffix: "", Client: room.Client), (room.Name, Suffix: " (backup)", Client: room.BackupClient) })
            .Where(x => x.Client is not null && Updates.IsNewer(latest ?? UpdateService.Version, x.Client!.Version))
            .Select(x => $"{x.Name}{x.Suffix} {x.Client!.Version}")
            .ToList();
        RoomsText.Text = behind.Count == 0 ? ""
            : $"Room Clients on an older version: {string.Join(", ", behind)}. " +
              "Update each from its Settings & info tab when the room is free.";
        RoomsText.IsVisible = behind.Count > 0;
    }

    async void Check_Click(object? sender, RoutedEventArgs e) => await CheckAsync();

    /// <summary>Downloads the new version, hands it to the platform's installer
    /// and closes the app so it can be replaced and reopened.</summary>
    async void Update_Click(object? sender, RoutedEventArgs e)
    {
        // Refuses to update while a deck is being sent, because installing closes the app.
        if (S.Decks.Any(d => d.Status == Models.DeckStatus.Sending))
        {
            await Dlg.Info(this, "Sending in progress",
                "A deck is being copied to a room right now. Update when it has finished.", Dlg.Kind.Warning);
            return;
        }
        // Queued decks and pending backups only change the wording: 1 gives "1 deck is" and 3
        // gives "3 decks are".
        var pending = S.Decks.Count(d => d.Status == Models.DeckStatus.Queued || d.BackupPending);
        // The update button is shown only after a result that reports a newer version, which is
        // why Last can be dereferenced here.
        var confirm = await Dlg.Confirm(this,
            $"Update to {S.Updater.Last!.Latest}?",
            "Slide Deck Manager will close and reopen with the new version. " +
            "Your library, rooms and settings are kept." +
            (pending > 0 ? $"\n\n{pending} deck{(pending == 1 ? " is" : "s are")} waiting to send and will carry on after it reopens."
                         : ""),
            "Update now", "Cancel", Dlg.Kind.Info);
        if (!confirm) return;

        SetWorking(true, "Downloading…");
        Progress.IsVisible = true;
        try
        {
            var file = await S.Updater.DownloadAsync(new Progress<double>(p =>
            {
                Progress.Value = p;
                StatusText.Text = $"Downloading… {p:0}%";
            }));
            StatusText.Text = "Installing…";
            if (OperatingSystem.IsMacOS()) await ManagerMacUpdate.InstallAsync(file);
            else WindowsSelfUpdate.InstallAndRestart(file, "");
            S.Log("Updated", "", "", $"Updating from {UpdateService.Version} to {S.Updater.Last!.Latest}");
            // Without this, OnClosing would cancel the Close below.
            _working = false;   // let the window close
            Close();
            App.Current.Main?.CloseForUpdate();
        }
        catch (Exception ex)
        {
            // Re-enables the controls and shows the cached result again, so the user can retry.
            SetWorking(false);
            Progress.IsVisible = false;
            Show(S.Updater.Last);
            await Dlg.Info(this, "Couldn't update", ex.Message, Dlg.Kind.Warning);
        }
    }

    void SetWorking(bool working, string? text = null)
    {
        _working = working;
        if (text is not null) StatusText.Text = text;
        CheckButton.IsEnabled = UpdateButton.IsEnabled = CloseButton.IsEnabled = !working;
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Keeps the window open during a check or download, so their results still have a window
        // to update.
        if (_working) e.Cancel = true;
        base.OnClosing(e);
    }

    void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
