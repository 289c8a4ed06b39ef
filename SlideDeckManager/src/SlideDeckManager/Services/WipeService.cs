using Sdm.Shared;
using SlideDeckManager.Models;

namespace SlideDeckManager.Services;

/// <summary>A folder to empty: one room, or its backup machine.</summary>
public sealed class WipeTarget
{
    public required RoomVm Room { get; init; }
    public bool Backup { get; init; }
    public string Folder { get; init; } = "";

    /// <summary>"Running Order — backup machine" / "Waiting Room".</summary>
    public string Label => Backup ? Room.Name + " — backup machine" : Room.Config.HasBackup ? Room.Name + " — main machine" : Room.Name;

    /// <summary>Which machine the Client behind this folder reported (same folder as the destination one).</summary>
    public bool? Online => Backup ? Room.BackupOnline : Room.Online;

    /// <summary>What the machine behind this folder is actually running (same folder as the destination one).</summary>
    public string? ClientVersion => (Backup ? Room.BackupClient : Room.Client)?.Version;

    /// <summary>
    /// The Client has to let go of the files before they can be deleted. A Client too old to carry out
    /// the order can't do that.
    /// </summary>
    public bool ClientCanWipe => ClientVersion is { } v && !Updates.IsNewer(WipeService.ClientVersionNeeded, v);

    /// <summary>The machine answered: the wipe ran on it.</summary>
    public bool Reached { get; set; }

    /// <summary>Items actually removed.</summary>
    public int Removed { get; set; }

    /// <summary>Items left behind: still open or locked.</summary>
    public int LeftOver { get; set; }

    /// <summary>The order: the Client empties the folder next time it runs (2.1.2 and later).</summary>
    public bool RequestWritten { get; set; }

    /// <summary>The Client proved it carried it out before the wait ran out.</summary>
    public bool ClientConfirmed { get; set; }

    /// <summary>Reason when it could not be wiped.</summary>
    public string? Error { get; set; }

    /// <summary>"✓ 12 items removed" / "✕ not reachable".</summary>
    public string ResultText => Error != null ? "✕ " + Error
        : $"✓ {Removed} item{(Removed == 1 ? "" : "s")} removed"
          + (LeftOver > 0 ? $" · {LeftOver} left (open or locked: delete by hand)" : "")
          + (ClientConfirmed ? " · Room Client reset"
             : RequestWritten ? " · Room Client didn't answer: it finishes the wipe next time it runs (version 2.1.2 or later)"
             : "");

    /// <summary>
    /// Entries that EmptyFolder could not delete are added here during the wipe.
    /// </summary>
    public List<string> Failed { get; } = new();
}

/// <summary>What a wipe should also tear down.</summary>
public sealed class WipeOptions
{
    /// <summary>Empty each room's folders but keep the room with its settings.</summary>
    public bool ResetSetup { get; set; } = true;

    /// <summary>Remove the room entirely, its folders included.</summary>
    public bool RemoveRooms { get; set; }

    /// <summary>Also unlock the wallpaper and bring the rooms' own desktop back.</summary>
    public bool RestoreDesktop { get; set; } = true;
}

/// <summary>
/// Empties rooms: every deck out of the folders they listen to, so the next event starts from empty.
/// </summary>
public sealed class WipeService(AppState s)
{
    /// <summary>
    /// A Client reporting a version older than this cannot carry out the wipe order. ClientCanWipe
    /// compares against it.
    /// </summary>
    public const string ClientVersionNeeded = "2.1.2";

    /// <summary>Folders per machine, main first.</summary>
    public List<WipeTarget> Targets(IEnumerable<RoomVm> rooms)
    {
        var targets = new List<WipeTarget>();
        foreach (var r in rooms)
        {
            // The main machine always gets a target. The backup gets one only when the room has a
            // backup destination.
            targets.Add(new WipeTarget { Room = r, Folder = r.Config.PrimaryDestination });
            if (r.Config.BackupDestination is { } b) targets.Add(new WipeTarget { Room = r, Backup = true, Folder = b });
        }
        return targets;
    }

    /// <summary>Decks being sent to these rooms right now: wiped out from under the transfer.</summary>
    public List<Deck> Blocking(IEnumerable<RoomVm> rooms)
    {
        var ids = rooms.Select(r => r.Id).ToHashSet();
        // Only decks still in Sending status count as blocking; queued ones get cancelled by
        // WipeAsync.
        return s.Decks.Where(d => d.RoomId != null && ids.Contains(d.RoomId) && d.Status == DeckStatus.Sending).ToList();
    }

    /// <summary>
    /// Empties the targets' folders. Takes the rooms off the publish target first: otherwise the config
    /// tick that runs WHILE they're being emptied publishes them all over again.
    /// </summary>
    public async Task WipeAsync(List<WipeTarget> targets, WipeOptions options,
        IProgress<string>? progress = null, TimeSpan? confirmWait = null)
    {
        var rooms = targets.Select(t => t.Room).Distinct().ToList();
        var roomIds = rooms.Select(r => r.Id).ToHashSet();

        // Switch the rooms off the target so the config tick doesn't put back what's being wiped
        var cfg = s.Config.Clone();
        // This runs on a clone that is then applied. The rooms are disabled before any deleting,
        // so the config tick stops publishing into them during the wipe.
        foreach (var r in cfg.Rooms.Where(r => roomIds.Contains(r.Id))) r.Enabled = false;
        s.ApplyConfig(cfg);

        // Sends into these rooms stop now, and what was sent or used there is forgotten:
        // a deck counted as sent goes back to not sent
        foreach (var d in s.Decks.Where(d => d.RoomId != null && roomIds.Contains(d.RoomId)).ToList())
        {
            if (d.Status == DeckStatus.Queued) s.CancelQueued(d);
            // Decks with no trace of a send or use are left alone. Apart from cancelling a queued
            // send, nothing about them is reset.
            if (d.Status != DeckStatus.Sent && d.UsedAt == null && d.UsedOnMain == null && d.UsedOnBackup == null
                && !d.BackupPending) continue;
            d.SentName = null;
            d.SentAsFolder = false;
            d.SentTargets = null;
            d.SentAt = null;
            d.BackupPending = false;
            d.UsedAt = null;
            d.UsedOnBackup = d.UsedOnMain = null;
            // A deck that has never been checked goes back to New. One that was checked goes
            // back to Checked.
            if (d.Status == DeckStatus.Sent) d.Status = d.CheckedAt == null ? DeckStatus.New : DeckStatus.Checked;
            d.ChangedDisplay();
            s.Save(d);
        }

        var account = s.Config.AccountName;
        var password = CredentialStore.LoadPassword();
        var request = new WipeRequest { RequestedBy = s.OperatorName, EventName = string.IsNullOrWhiteSpace(s.Config.EventName) ? null : s.Config.EventName, ResetSetup = options.ResetSetup, RestoreDesktop = options.RestoreDesktop };
        foreach (var t in targets)
        {
            progress?.Report("Wiping " + t.Label + "…");
            var local = LocalPath(t.Folder);
            // An unreachable machine is skipped without connecting. Reached stays false, so it is
            // logged as failed and blocks removal of its room.
            if (!await Reachable(t.Folder))
            {
                t.Error = "Not wiped: the machine isn't reachable. Wipe again when it's online.";
                continue;
            }
            try
            {
                await Task.Run(() =>
                {
                    var err = Connect(t.Folder, account, password);
                    if (err != null) throw new IOException(err);
                    if (!Directory.Exists(local)) throw new DirectoryNotFoundException(t.Folder + " wasn't found.");
                    // Reached is set before deleting anything. If the deletion throws partway, the
                    // error then reads "Partly wiped" rather than "Not wiped".
                    t.Reached = true;
                    t.Failed.AddRange(WipeRequest.EmptyFolder(local, out var removed));
                    t.Removed = removed;

                    // Leave the order for the Client, which finishes the wipe on its side
                    request.Write(local);
                    // RequestWritten is set only after the order file is written. It is the only
                    // thing that puts a target on the confirmation wait list.
                    t.RequestWritten = true;
                });
            }
            catch (Exception ex)
            {
                // It answered but bounced (access denied on a file nobody can clear): the folder is
                // half emptied, so say so. One that didn't even answer was never touched
                ShareConnector.Forget(t.Folder);
                t.Error = (t.Reached ? "Partly wiped: " : "Not wiped: ") + ex.Message;
            }
        }

        // The Client confirms by deleting the order file: wait for that a while, then count what's
        // left rather than pretend the room is empty
        var waiting = targets.Where(t => t.RequestWritten).ToList();
        // The wait is 35 seconds unless the caller gives another value, with the file checked once
        // a second. An error while checking counts as not yet confirmed.
        var until = DateTime.Now + (confirmWait ?? TimeSpan.FromSeconds(35));
        while (waiting.Any(t => !t.ClientConfirmed) && DateTime.Now < until)
        {
            progress?.Report("Waiting for the Room Clients to finish… (" + waiting.Count(t => t.ClientConfirmed) + " of " + waiting.Count + " done)");
            await Task.Delay(1000);
            foreach (var t in waiting.Where(t => !t.ClientConfirmed))
                t.ClientConfirmed = await Task.Run(() =>
                {
                    try { return !File.Exists(WipeRequest.PathIn(LocalPath(t.Folder))); }
                    catch { return false; }
                });
        }
        foreach (var t in targets.Where(t => t.Reached))
        {
            t.LeftOver = await Task.Run(() =>
            {
                try
                {
                    // Metadata entries are not counted as leftovers. These are .sdm, files
                    // starting with "._", .DS_Store and desktop.ini. If listing the folder fails,
                    // the count is 0.
                    return Directory.EnumerateFileSystemEntries(LocalPath(t.Folder))
                        .Count(e => { var n = Path.GetFileName(e); return n != ".sdm" && !n.StartsWith("._") && n != ".DS_Store" && !n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase); });
                }
                catch { return 0; }
            });
            s.Log("Wiped", t.Room.Name, "", t.Label + ": " + t.ResultText.TrimStart('✓', '✕', ' '));
        }
        foreach (var t in targets.Where(t => !t.Reached))
            s.Log("Wipe failed", t.Room.Name, "", t.Label + ": " + t.Error);

        // Rooms removed outright leave the config once all their machines were reached
        if (options.RemoveRooms)
        {
            // A room is removed only if every one of its targets was reached. If its backup
            // failed, the room stays in the config so the wipe can be run again.
            var done = rooms.Where(r => targets.Where(t => t.Room == r).All(t => t.Reached)).Select(r => r.Id).ToHashSet();
            if (done.Count > 0)
            {
                var c = s.Config.Clone();
                c.Rooms.RemoveAll(r => done.Contains(r.Id));
                s.ApplyConfig(c);
            }
        }
    }

    /// <summary>Whether the machine behind a share answers; replaceable.</summary>
    public static Func<string, Task<bool>> Reachable { get; set; } = SendService.IsReachableAsync;

    /// <summary>Connects to a share as the account: null, or what went wrong; replaceable.</summary>
    public static Func<string, string, string?, string?> Connect { get; set; } = (f, a, p) => ShareConnector.Ensure(f, a, p, false);

    /// <summary>Path of a share on this computer; replaceable.</summary>
    public static Func<string, string> LocalPath { get; set; } = SharePaths.Local;
}
