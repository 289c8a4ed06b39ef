using System;
using System.ComponentModel;
using Sdm.Shared;

namespace SlideDeckManager.Models;

/// <summary>Bound directly by the Rooms tab; refresh the listing and the window updates.</summary>
public sealed class RoomVm : INotifyPropertyChanged
{
    private bool? _online;
    /// <summary>Main machine reachable and running Slide Deck Manager?</summary>
    public bool? Online { get => _online; set { if (_online == value) return; _online = value; Raise(nameof(Online)); Raise(nameof(OnlineText)); Raise(nameof(OnlineBrush)); RaiseCard(); } }
    public string OnlineText => Online == null ? "Checking…" : Online.Value ? "Online" : "Offline";
    public object OnlineBrush => Dot(Online);
    private bool? _backupOnline;
    /// <summary>Backup machine reachable and running Slide Deck Manager?</summary>
    public bool? BackupOnline { get => _backupOnline; set { _backupOnline = value; Raise(nameof(BackupOnline)); RaiseBackup(); } }
    private RoomStatus? _backupClient;
    /// <summary>What the backup desktop's Room Client says it is — null if Slide Deck Manager isn't running there.</summary>
    public RoomStatus? BackupClient { get => _backupClient; set { _backupClient = value; RaiseBackup(); } }
    /// <summary>"Backup machine: online · Room Client 1.1.1 on ROOM-PC (windows)" — "No backup machine" when the room has none.</summary>
    public string BackupText => Config.BackupDestination == null ? "No backup machine" : $"Backup machine: {State(BackupOnline)}{(BackupClient is { } c ? $" · Room Client {c.Version} on {c.MachineName}{(c.Platform is null ? "" : " (" + c.Platform + ")")}" + Outdated(c) : "")}";
    /// <summary>
    /// Danger colour only once the backup is known to be offline; while checking (null) it stays
    /// muted.
    /// </summary>
    public object BackupBrush => Config.BackupDestination != null && BackupOnline == false ? UiBrushes.Get("DangerBrush") : UiBrushes.Get("MutedBrush");
    /// <summary>Config problems worth flagging on the backup machine: a Room Client set as a main machine, a different room name, a PowerPoint mismatch with the main, low disk space. Blank when there's nothing to flag.</summary>
    public string BackupWarning
    {
        get
        {
            // No warning without a configured backup or while its Room Client hasn't answered, so
            // HasBackupWarning stays false then.
            if (Config.BackupDestination == null || BackupClient is not { } c) return "";
            var problems = new List<string>();
            // A null role is not flagged, so a client that doesn't report a role isn't called a
            // main machine.
            if (!RoomRoles.IsBackup(c.Role) && c.Role != null) problems.Add("its Room Client is set as a main machine");
            // A blank room name is ignored; the comparison ignores case, so "room 1" and "Room 1"
            // match.
            if (!string.IsNullOrWhiteSpace(c.RoomName) && !c.RoomName.Equals(Config.Name, StringComparison.OrdinalIgnoreCase))
                problems.Add($"it's named \"{c.RoomName}\"");
            // The PowerPoint check only applies in auto mode, where the main machine's PowerPoint
            // decides what is pushed; fixed "images" or "pptx" modes send the same thing to both
            // machines regardless.
            if (Config.Playback == "auto")
            {
                var mainPpt = Client?.PowerPoint; var backupPpt = c.PowerPoint;  // what determines what's pushed
                // Both sides must have reported PowerPoint; an unknown value on either side raises
                // no warning.
                if (mainPpt is { } m && backupPpt is { } b && m != b)
                    problems.Add(b ? "it has PowerPoint but the main machine doesn't (it gets PNG slides like the main)" : "it has no PowerPoint but gets PowerPoint files like the main");
            }
            // Only flagged when the client reported a total size; a zero total means disk space
            // wasn't reported, while zero free with a total is a full disk. The threshold is 5 GiB
            // (5 × 1024³ bytes), the same as LowSpace.
            if (c.TotalBytes > 0 && c.FreeBytes < 5L * 1024 * 1024 * 1024) problems.Add($"only {Protocol.FormatBytes(c.FreeBytes)} free");
            return problems.Count > 0 ? "Backup machine: " + string.Join("; ", problems) + "." : "";
        }
    }
    public bool HasBackupWarning => BackupWarning.Length > 0;
    private void RaiseBackup() { Raise(nameof(BackupText)); Raise(nameof(BackupBrush)); Raise(nameof(BackupWarning)); Raise(nameof(HasBackupWarning)); RaiseCard(); }

    private static string State(bool? online) => online == null ? "checking…" : online.Value ? "online" : "offline";
    private static object Dot(bool? online) => UiBrushes.Get(online == null ? "MutedBrush" : online.Value ? "SuccessBrush" : "DangerBrush");
    public string MainPillText => "Main " + State(Online);
    public object MainPillBrush => Dot(Online);
    public bool HasBackupMachine => Config.BackupDestination != null;
    public string BackupPillText => HasBackupMachine ? "Backup " + State(BackupOnline) : "No backup configured";
    public object BackupPillBrush => HasBackupMachine ? Dot(BackupOnline) : UiBrushes.Get("MutedBrush");

    private static string Detail(RoomStatus? c, bool? online, string path, bool linked)
    {
        // Without a status, an offline machine reads "not reachable"; a reachable or
        // still-checking one is split by whether it was linked to a Room Client.
        if (c == null)
            return path + (online != false ? (linked ? " · Room Client not answering" : " · added by hand (no Room Client)") : " · not reachable");
        var parts = new List<string> { c.MachineName + (c.Platform is null ? "" : " (" + c.Platform + ")"), "Room Client " + c.Version };
        if (c.TotalBytes > 0) parts.Add(Protocol.FormatBytes(c.FreeBytes) + " free");
        if (c.Converts?.Contains(Conversion.Keynote) == true) parts.Add("converts Keynote");
        return string.Join(" · ", parts) + Outdated(c);
    }
    /// <summary>Card secondary lines: what's at each share and whether Slide Deck Manager is there.</summary>
    public string MainDetail => "Main: " + Detail(Client, Online, Config.PrimaryDestination, Config.ClientId != null);
    public string MainTooltip => "Main machine share: " + Config.PrimaryDestination;
    public object MainDetailBrush => UiBrushes.Get(LowSpace ? "WarningBrush" : "MutedBrush");
    /// <summary>
    /// The null-forgiving operator relies on HasBackupMachine having checked BackupDestination just
    /// before.
    /// </summary>
    public string BackupDetail => HasBackupMachine ? "Backup: " + Detail(BackupClient, BackupOnline, Config.BackupDestination!, Config.BackupClientId != null) : "";
    public string BackupTooltip => HasBackupMachine ? "Backup machine share: " + Config.BackupDestination : "Add a backup machine in Settings → Rooms (Find rooms pairs it automatically).";
    /// <summary>Raise everything the room card binds to.</summary>
    private void RaiseCard() { foreach (var n in new[] { nameof(MainPillText), nameof(MainPillBrush), nameof(HasBackupMachine), nameof(BackupPillText), nameof(BackupPillBrush),
        nameof(MainDetail), nameof(MainTooltip), nameof(MainDetailBrush), nameof(BackupDetail), nameof(BackupTooltip) }) Raise(n); }
    private RoomStatus? _client;
    /// <summary>
    /// The backup warning compares against the main's PowerPoint, so a new main status also raises
    /// the backup texts.
    /// </summary>
    public RoomStatus? Client { get => _client; set { _client = value; Raise(nameof(Client)); Raise(nameof(ClientText)); Raise(nameof(FreeText)); Raise(nameof(LowSpace)); Raise(nameof(PlaybackText)); Raise(nameof(PlaybackBrush)); RaiseBackup(); } }
    /// <summary>Latest known Room Client release; a client reporting an older version gets flagged. Null until checked.</summary>
    public static string? LatestRoomClientVersion { get; set; }
    /// <summary>
    /// Nothing is added until LatestRoomClientVersion has been set, so no update hint shows before
    /// the release check finishes.
    /// </summary>
    private static string Outdated(RoomStatus c) => LatestRoomClientVersion is { } latest && Updates.IsNewer(latest, c.Version)
        ? $" · update to {latest} available" : "";
    /// <summary>
    /// Call after LatestRoomClientVersion changes: it is static, so no instance raises on its own,
    /// and the backup texts include the same update hint.
    /// </summary>
    public void RefreshClientText() { Raise(nameof(ClientText)); RaiseBackup(); }
    /// <summary>"Main machine: Room Client 1.0 on ROOM-PC-01 (win-x64) · converts Keynote decks" or "Main machine: Room Client not answering".</summary>
    public string ClientText
    {
        get
        {
            return "Main machine: " + (Client != null ? $"Room Client {Client.Version} on {Client.MachineName}{(Client.Platform is null ? "" : " (" + Client.Platform + ")")}{(Client.Converts?.Contains(Conversion.Keynote) == true ? " · converts Keynote decks" : "")}" + Outdated(Client) : Config.ClientId == null ? "added by hand (no Room Client)" : "Room Client not answering");
        }
    }
    /// <summary>"312 GB free" — blank when the room hasn't reported disk space.</summary>
    public string FreeText => Client is { TotalBytes: > 0 } c ? Protocol.FormatBytes(c.FreeBytes) + " free" : "";
    /// <summary>
    /// Same 5 GiB threshold as the backup warning, so the main and backup are judged alike.
    /// </summary>
    public bool LowSpace => Client is { TotalBytes: > 0, FreeBytes: < 5L * 1024 * 1024 * 1024 };
    public RoomVm(RoomConfig config) => Config = config;
    public RoomConfig Config { get; private set; }
    /// <summary>Replace the config and tell bindings the name/colour/paths changed.</summary>
    public void Update(RoomConfig config)
    {
        // Config has a private setter, so this is the only way bindings learn about a new config;
        // every property derived from it is raised here.
        Config = config;
        // The playback texts depend on Config.Playback, so they are raised along with the name and
        // paths.
        Raise(nameof(Name)); Raise(nameof(Brush)); Raise(nameof(PathText)); Raise(nameof(PlaybackText)); Raise(nameof(PlaybackBrush));
        Raise(nameof(ClientText));
        RaiseBackup();
    }
    public string Id => Config.Id;
    /// <summary>"Sends 1920×1080 PNG slides" / "Sends PowerPoint files" / the Auto explanation — what's being pushed and why.</summary>
    public string PlaybackText => Config.Playback switch
    {
        "images" => "Sends 1920×1080 PNG slides (set in Settings)",
        "pptx" => "Sends PowerPoint files (set in Settings)",
        _ => Client?.PowerPoint is true ? $"PowerPoint " + Client.PowerPointVersion + " found — sends PowerPoint files" :
             Client?.PowerPoint is false ? "No PowerPoint — sends 1920×1080 PNG slides" :
             Client == null ? "PowerPoint not known (no Room Client) — sends PowerPoint files" :
             "PowerPoint not known (older Room Client) — sends PowerPoint files",
    };
    /// <summary>Warning colour when PNG slides are sent, by setting or because the room has no PowerPoint.</summary>
    public object PlaybackBrush => UiBrushes.Get(Config.Playback == "images" || (Config.Playback == "auto" && Client?.PowerPoint == false) ? "WarningBrush" : "MutedBrush");
    public string Name => Config.Name;
    public object Brush => UiBrushes.FromHex(Config.Colour);
    public string PathText => $"Main {Config.PrimaryDestination}" + (Config.BackupDestination is { } b ? $"   ·   Backup {b}" : "");

    private string _counts = "";
    public string Counts { get => _counts; set { _counts = value; Raise(nameof(Counts)); } }

    private List<RoomFileRow> _files = new();
    /// <summary>Rows for the room's file list: deck name, details and a flag.</summary>
    public List<RoomFileRow> Files { get => _files; set { _files = value; Raise(nameof(Files)); Raise(nameof(FilesHeader)); } }
    /// <summary>"On the room PC (12)" — or "(not reachable)" until a listing has arrived.</summary>
    public string FilesHeader => _filesKnown ? $"On the room PC ({_files.Count})" : "On the room PC (not reachable)";
    /// <summary>False until the room has answered at least once — so the header can say the room's PC isn't reachable rather than that it has nothing synced.</summary>
    private bool _filesKnown;
    /// <summary>
    /// Raises FilesHeader too, since the header switches from "(not reachable)" to the count once a
    /// listing has arrived.
    /// </summary>
    public bool FilesKnown { get => _filesKnown; set { _filesKnown = value; Raise(nameof(FilesKnown)); Raise(nameof(FilesHeader)); } }
    public List<RoomFile> RawFiles { get; set; } = new();
    public DateTime LastListing { get; set; } = DateTime.MinValue;
    public List<RoomFile> BackupRawFiles { get; set; } = new();
    public DateTime BackupLastListing { get; set; } = DateTime.MinValue;
    public DateTime MainUsedWriteAt { get; set; } = DateTime.MinValue;
    public DateTime BackupUsedWriteAt { get; set; } = DateTime.MinValue;
    // Transient window state rather than room data — read and written by the window only.
    public bool Checking { get; set; }
    public bool BackupFilesKnown { get; set; }
    public DateTime? MainRefreshHandled { get; set; }
    public DateTime? BackupRefreshHandled { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>One line in the room's file list.</summary>
public sealed class RoomFileRow
{
    public string Name { get; init; } = "";
    /// <summary>"saved Wed 14 Jun 09:05, 4 MB · last played 12 June"</summary>
    public string Detail { get; init; } = "";
    public string Flag { get; init; } = "";
    public object FlagBrush { get; init; } = UiBrushes.Get("MutedBrush");
}

/// <summary>Decides whether a deck counts as played from the main and backup machines' reports: a change reported by the main wins, then one reported by the backup; with neither, the current value stays and no source is given.</summary>
public static class UsedRules
{
    /// <summary>
    /// Null "now" values mean that machine gave no report and are skipped; with neither reporting a
    /// change the current value is returned with a null source.
    /// </summary>
    public static (bool used, string? source) Decide(bool used, bool? lastMain, bool? nowMain, bool? lastBackup, bool? nowBackup)
    {
        // A report only counts when it differs from the current value and is a real change: with a
        // previous report, only when it differs from that; with none, only a report of played.
        // Example: used false, last null, now false gives no change; used false, last null, now
        // true gives (true, "main").
        static bool Changed(bool? last, bool now, bool c) => now != c && (last is { } l ? l != now : now);
        // The main machine is checked first, so when both machines report a change the main's
        // value wins even if the backup disagrees.
        if (nowMain is { } mu && (Changed(lastMain, mu, used))) return (mu, "main");
        if (nowBackup is { } bu && (Changed(lastBackup, bu, used))) return (bu, "backup");
        return (used, null);
    }
}

public enum DeckStatus { New, Checked, Issue, Queued, Sending, Sent, Replaced }
