/*
 * Finds room machines on the network, pairs main and backup machines that share a room name, and
 * adds them to the AppConfig after the user confirms their pairing codes. ScanAsync gets the
 * announcements and passes them to Show. Show builds one FoundRoom row per machine and matches
 * each row against the configured rooms. Add_Click edits or creates a RoomConfig in place, assigns
 * the backup, and calls Show again on the stored list so the rows reflect the new config.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Sdm.Shared;
using SlideDeckManager.Models;

namespace SlideDeckManager.App.Views;

public partial class FindRoomsWindow : Window
{
    /// <summary>True if the user added at least one room. Rooms are added immediately, so this
    /// just tells the parent to refresh.</summary>
    public bool Changed { get; private set; }

    /// <summary>The last room added.</summary>
    public string LastAddedId { get; private set; }

    /// <summary>
    /// Defaults used only by the parameterless constructor. With them, every new room gets the
    /// first palette colour.
    /// </summary>
    private readonly AppConfig _cfg = new();
    private readonly Func<string> _nextColour = () => RoomConfig.Palette[0];
    /// <summary>
    /// Kept so Add_Click can rebuild the rows after editing the config without scanning again.
    /// </summary>
    private List<RoomAnnouncement> _found = [];

    public FindRoomsWindow()
    {
        InitializeComponent();
    }

    public FindRoomsWindow(AppConfig cfg, Func<string> nextColour, bool scanOnOpen = true) : this()
    {
        _cfg = cfg;
        _nextColour = nextColour;
        // The scan starts once the window has opened, so the busy indicator and status text are
        // visible while it runs.
        if (scanOnOpen) Opened += async (_, _) => await ScanAsync();
    }

    private async Task ScanAsync()
    {
        // Disabling the button stops a second scan from starting while one is running, because
        // Scan_Click does not await the task.
        ScanButton.IsEnabled = false;
        Busy.IsVisible = true;
        StatusText.Text = "Searching…";
        Results.ItemsSource = null;
        List<RoomAnnouncement> found;
        string? failure = null;
        try
        {
            // Listens for three seconds and returns whatever answered in that time.
            found = await Protocol.DiscoverAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex)
        {
            found = [];
            failure = "Search failed: " + ex.Message;
        }
        // Runs after a failure too, with an empty list; the error message then replaces the
        // no-rooms text.
        Show(found);
        if (failure is not null) StatusText.Text = failure;
        Busy.IsVisible = false;
        ScanButton.IsEnabled = true;
    }

    /// <summary>Shows a list that's already been found, instead of re-scanning here.</summary>
    public void Show(List<RoomAnnouncement> found)
    {
        _found = found;
        Results.ItemsSource = found
            .OrderBy(a => a.RoomName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => RoomRoles.IsBackup(a.Role))
            .Select(a =>
            {
                // The partner is another set-up machine of the opposite role whose trimmed name
                // matches case-insensitively. A row with a blank room name gets no partner, and if
                // several machines qualify, the first one in the list wins.
                var partner = found.FirstOrDefault(o => o != a && o.SetupComplete
                    && RoomRoles.IsBackup(o.Role) != RoomRoles.IsBackup(a.Role)
                    && !string.IsNullOrWhiteSpace(a.RoomName)
                    && o.RoomName.Trim().Equals(a.RoomName.Trim(), StringComparison.OrdinalIgnoreCase));
                var f = new FoundRoom { Announcement = a, Partner = partner };
                // Backups are matched by backup client id, then backup path, then room name. Main
                // machines are matched only by client id, then share path, and never by name.
                f.Existing = RoomRoles.IsBackup(a.Role)
                    ? _cfg.Rooms.FirstOrDefault(r => r.BackupClientId == a.ClientId) ??
                      _cfg.Rooms.FirstOrDefault(r => r.BackupPath.Equals(a.SharePath, StringComparison.OrdinalIgnoreCase)) ??
                      _cfg.Rooms.FirstOrDefault(r => Same(r.Name, a.RoomName))
                    : _cfg.Rooms.FirstOrDefault(r => r.ClientId == a.ClientId) ??
                      _cfg.Rooms.FirstOrDefault(r => r.Path.Equals(a.SharePath, StringComparison.OrdinalIgnoreCase));
                return f;
            })
            .ToList();

        // For example, three machines with one backup give "Found 3 room machines (2 main, 1
        // backup)."
        var backups = found.Count(a => RoomRoles.IsBackup(a.Role));
        StatusText.Text = found.Count == 0
            ? "No Room Clients answered. Check the Room Client is running and set up on each graphics machine, " +
              "and that both machines are on the same network. You can also add a room by hand."
            : $"Found {found.Count} room machine{(found.Count == 1 ? "" : "s")}" +
              (backups > 0 ? $" ({found.Count - backups} main, {backups} backup)" : "") +
              ". Main and backup machines with the same room name are paired into one room.";
    }

    private void Scan_Click(object? sender, RoutedEventArgs e) => _ = ScanAsync();

    private async void Add_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not FoundRoom f) return;
        // For a backup row, its main partner is added only when the backup matched no existing
        // room. For a main row, the main machine is the announcement itself.
        var primary = f.IsBackup ? (f.Existing is null ? f.Partner : null) : f.Announcement;
        var backup = f.IsBackup ? f.Announcement : f.Partner;
        // Adding a main machine leaves a backup that is already paired with another room alone.
        // Adding the backup itself explicitly moves it to this room.
        if (!f.IsBackup && backup is not null && _cfg.Rooms.Any(r => r.BackupClientId == backup.ClientId && r.Id != f.Existing?.Id))
            backup = null;
        var lines = new List<string>();
        if (primary is not null) lines.Add($"Main machine {primary.MachineName}: {primary.PairCode}");
        if (backup is not null) lines.Add($"Backup machine {backup.MachineName}: {backup.PairCode}");
        if (!await Dlg.Confirm(this, $"Add {f.RoomName}?",
            $"Check each Room Client is showing the same pairing code:\n\n{string.Join("\n", lines)}\n\nDo they match?",
            "They match", "Cancel", Dlg.Kind.Info)) return;

        RoomConfig room;
        // When a backup row matched an existing room, that room is reused, and only its backup
        // fields change below.
        if (primary is null)
        {
            room = f.Existing!;
        }
        else
        {
            var name = primary.RoomName.Trim();
            RoomConfig? existing = f.IsBackup ? null : f.Existing;
            // A new room whose name is already taken gets the machine name appended. For example,
            // "Hall" from machine GFX2 becomes "Hall (GFX2)".
            if (existing is null && _cfg.Rooms.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                name += " (" + primary.MachineName + ")";
            if (existing is not null)
            {
                existing.Name = name;
                existing.Path = primary.SharePath;
                existing.ClientId = primary.ClientId;
                room = existing;
            }
            else
            {
                // The colour is requested only when a new room is created, so updating an existing
                // room does not use up a palette entry.
                room = new RoomConfig
                {
                    Name = string.IsNullOrWhiteSpace(name) ? primary.MachineName : name,
                    Path = primary.SharePath,
                    ClientId = primary.ClientId,
                    Colour = _nextColour()
                };
                _cfg.Rooms.Add(room);
            }
        }

        if (backup is not null)
        {
            // A backup client id is kept on only one room, so it is cleared from any other room
            // before being set here.
            foreach (var r in _cfg.Rooms.Where(r => r != room && r.BackupClientId == backup.ClientId))
            {
                r.BackupPath = "";
                r.BackupClientId = null;
            }
            room.BackupPath = backup.SharePath;
            room.BackupClientId = backup.ClientId;
        }
        LastAddedId = room.Id;
        Changed = true;
        // Rebuilds the rows from the stored list, so the Existing matches pick up the room just
        // added or updated.
        Show(_found);
    }

    private void Done_Click(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Names are compared ignoring case and surrounding whitespace, so " Hall" matches "hall".
    /// </summary>
    private static bool Same(string a, string b) => a.Trim().Equals(b.Trim(), StringComparison.OrdinalIgnoreCase);
}
