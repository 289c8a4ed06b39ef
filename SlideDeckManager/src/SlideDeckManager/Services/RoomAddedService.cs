/*
 * Brings files that appeared in a room's shared folders into this computer's library. CheckAsync
 * walks the main and backup listings for plain files marked as added in the room and passes each
 * new one to ImportAsync, which connects to the share, reads any added-by details, imports the
 * file and records the deck. A file from the main folder is recorded as sent, with a backup copy
 * started when the room has a backup; a file from the backup folder is queued to send. _busy and
 * _failedAt are keyed by room id and file name, ignoring case.
 */
using Sdm.Shared;
using SlideDeckManager.Models;
using System.IO;

namespace SlideDeckManager.Services;

/// <summary>
/// Files that show up in the room's shared folder without going through this
/// app: someone dropping a video into the folder to swap it, a graphic made on
/// the machine. The watcher marks them; this copies each one into this
/// computer's library. A file added on the main machine is then copied to the
/// backup machine, and one added on the backup machine is sent to the main one.
/// </summary>
public sealed class RoomAddedService
{
    private readonly AppState _s;
    /// <summary>
    /// Keys whose import is still awaiting, so an overlapping CheckAsync call skips them.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When each key last failed; that file is retried only after a minute has passed.
    /// </summary>
    private readonly Dictionary<string, DateTime> _failedAt = new(StringComparer.OrdinalIgnoreCase);

    public RoomAddedService(AppState s) => _s = s;

    public async Task CheckAsync(RoomVm vm)
    {
        var cfg = _s.Config.Room(vm.Id);
        if (cfg is null) return;
        var listings = new List<(List<RoomFile> files, string folder, bool backup)>();
        // A listing is scanned only once its files are known; the bool marks the backup folder.
        if (vm.FilesKnown) listings.Add((vm.RawFiles, SharePaths.Local(cfg.PrimaryDestination)!, false));
        if (cfg.BackupDestination is { } backup && vm.BackupFilesKnown)
            listings.Add((vm.BackupRawFiles, SharePaths.Local(backup)!, true));
        foreach (var (files, folder, fromBackup) in listings)
        {
            // ToList takes a snapshot, so the loop doesn't run over the live listing across
            // awaits.
            foreach (var f in files.Where(f => f.AddedInRoom && !f.IsFolder).ToList())
            {
                string key = cfg.Id + "|" + f.Name;
                if (_busy.Contains(key)) continue;
                if (_failedAt.TryGetValue(key, out var failed) && DateTime.Now - failed < TimeSpan.FromMinutes(1)) continue;
                // Skips a name that already matches a deck for this room that is sent, queued,
                // sending or itself added in the room.
                if (_s.Decks.Any(d => d.RoomId == cfg.Id && !d.SentAsFolder && string.Equals(d.SentName, f.Name, StringComparison.OrdinalIgnoreCase) && (d.Status is DeckStatus.Sent or DeckStatus.Queued or DeckStatus.Sending || d.AddedInRoom))) continue;

                _busy.Add(key);
                // Success clears any earlier failure time; a failure stamps the time and logs. The
                // key is freed either way.
                try { await ImportAsync(cfg, f, folder, fromBackup); _failedAt.Remove(key); }
                catch (Exception e) { _failedAt[key] = DateTime.Now; _s.Log("Import failed", cfg.Name, f.Name, "Added in room, but couldn't be copied here: " + e.Message + " Retrying."); }
                finally { _busy.Remove(key); }
            }
        }
    }

    private async Task ImportAsync(RoomConfig cfg, RoomFile f, string folder, bool fromBackup)
    {
        string account = _s.Config.AccountName;
        string source = Path.Combine(folder, f.Name);
        var info = await Task.Run(() =>
        {
            // A non-null message from connecting is thrown as an IOException, which CheckAsync
            // logs and retries a minute later.
            string? authError = ShareConnector.Ensure(folder, account, CredentialStore.LoadPassword());
            if (authError is not null) throw new IOException(authError);
            return DeckInfo.Read(folder, f.Name);
        });
        var deck = (await _s.ImportAsync(new[] { source }, cfg.Id)).Single();
        // The place is "backup" for the backup folder, "main" when the room has a backup,
        // otherwise "room".
        string at = fromBackup ? "backup" : cfg.HasBackup ? "main" : "room";
        string when = at + " machine" + (info?.AddedOn is { Length: > 0 } added ? " " + added : "");
        deck.AddedInRoom = true;
        // The added time from the deck info wins; without it, the file's UTC modified time is
        // shown in local time.
        deck.AddedDetail = $"{when}, {info?.AddedAt ?? f.ModifiedUtc.ToLocalTime():ddd HH:mm}";
        deck.SentName = f.Name;
        deck.SentAsFolder = false;
        deck.SentAt = info?.AddedAt ?? f.ModifiedUtc.ToLocalTime();
        // A main-folder file is already on the primary, so it counts as sent and only the backup
        // copy is pending.
        if (!fromBackup)
        {
            deck.Status = DeckStatus.Sent;
            deck.SentTargets = "primary";
            deck.BackupPending = cfg.BackupDestination is not null;
            deck.ChangedDisplay();
            _s.Save(deck);
            _s.Log("Added in room", deck,
                "Added on the " + when + " in " + cfg.Name + (deck.BackupPending ? "; copying it to the backup machine" : ""));
            if (deck.BackupPending) _s.Sender.Kick();
        }
        else
        {
            deck.ChangedDisplay();
            _s.Save(deck);
            _s.Log("Added in room", deck, $"Added on the {when} in {cfg.Name}; sending it to the main machine");
            // A backup-folder file still has to reach the main machine, so it goes through the
            // normal send queue.
            _s.QueueSend(deck);
        }
        _s.UpdateCounts();
    }
}
