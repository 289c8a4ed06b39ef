namespace SlideDeckManager.Services;

using SlideDeckManager.Models;
using Sdm.Shared;

/// <summary>
/// Keeps the room folders in step with the app's list: decks missing from a
/// room are resent, copies missing on the backup machine are marked for
/// copying, folders and files the app did not put there are collected as
/// extras, and a manifest is written for each machine.
/// </summary>
public sealed class SyncService
{
    private readonly AppState _s;
    private readonly HashSet<string> _running = new();

    public SyncService(AppState s) => _s = s;

    /// <summary>Decks in the room folders that SlideDeckManager did not put there.</summary>
    public List<Extra> Extras { get; } = new();

    /// <summary>
    /// Checks every room: resends missing decks, marks missing backup copies
    /// for copying and picks up changes made directly in the folders.
    /// Returns a line per problem found or corrected.
    /// </summary>
    public async Task<List<string>> SyncAllAsync(IProgress<string>? progress = null)
    {
        var lines = new List<string>();
        // Reset once before the loop so every room in this pass starts from the same desktop sync
        // state.
        _s.Sender.ResetDesktopSync();
        // ToList copies the rooms so the loop is unaffected if the room list changes during the
        // awaits.
        foreach (var vm in _s.Rooms.ToList())
        {
            progress?.Report($"Checking {vm.Name}…");
            lines.AddRange(await SyncRoomAsync(vm));
        }
        _s.Log("Sync check", "", "",
            lines.Count == 0 ? "All rooms checked" : string.Join(" | ", lines), null);
        return lines;
    }

    /// <summary>
    /// Rechecks one room now. When <paramref name="requestedFromRoom"/> is true
    /// the result is also logged.
    /// </summary>
    public async Task<List<string>> SyncRoomAsync(RoomVm vm, bool requestedFromRoom = false)
    {
        var cfg = _s.Config.Room(vm.Id);
        if (cfg == null) return new();
        // Add returns false when this room is already in the set, so overlapping calls for one
        // room return an empty list instead of syncing twice; the finally removes the id even when
        // the sync throws.
        if (!_running.Add(vm.Id)) return new();     // a sync is already running for this room
        try { return await SyncRoomCore(vm, cfg, requestedFromRoom); }
        finally { _running.Remove(vm.Id); }
    }

    private async Task<List<string>> SyncRoomCore(RoomVm vm, RoomConfig cfg, bool requestedFromRoom)
    {
        await _s.Monitor.RefreshRoomAsync(vm);
        var lines = new List<string>();
        var mainActions = new List<string>();
        var backupActions = new List<string>();
        var hasBackup = cfg.BackupDestination != null;
        if (vm.Online != true)
            lines.Add($"{cfg.Name}: {(hasBackup ? "main machine" : "room machine")} is offline.");
        if (hasBackup && vm.BackupOnline != true)
            lines.Add($"{cfg.Name}: backup machine is offline.");

        // ToList snapshots the matching decks first, because QueueSend and Save below may change
        // the deck list while it is being walked.
        foreach (var d in _s.Decks.Where(d => d.RoomId == cfg.Id && d.Status == DeckStatus.Sent && d.SentName != null).ToList())
        {
            // Only judged missing when the room's file list was actually read; an offline or
            // unread machine never triggers a resend.
            if (vm.FilesKnown && Find(vm.RawFiles, d) == null)
            {
                // continue skips the backup check: the backup copy follows the resend, so marking
                // it pending here would double the work.
                _s.QueueSend(d);        // on the list but missing — assume deleted, send again
                mainActions.Add($"Resending {d.SentName} (missing here)");
                if (hasBackup) backupActions.Add($"Resending {d.SentName} after the main machine");
                lines.Add($"{cfg.Name}: {d.SentName} was missing on the {(hasBackup ? "main" : "room")} machine — resending.");
                continue;
            }
            // A deck already waiting for its backup copy is not marked again, so a repeat sync
            // adds no second "missing" line for it.
            if ((hasBackup && vm.BackupFilesKnown) && !d.BackupPending && Find(vm.BackupRawFiles, d) == null)
            {
                d.BackupPending = true; _s.Save(d);
                backupActions.Add($"Copying {d.SentName} (missing here)");
                lines.Add($"{cfg.Name}: {d.SentName} was missing on the backup machine — copying it.");
            }
            else if (hasBackup && d.BackupPending)
                backupActions.Add($"Copying {d.SentName} (waiting to be copied)");
            _s.Sender.PushInfo(d);
        }
        // Kick runs once after all sends are queued, not once per deck.
        _s.Sender.Kick();

        await _s.UsedSync.SyncAsync(vm);

        // This room's old extras are dropped before new ones are added, so a rerun never lists the
        // same file twice and files that are gone disappear.
        Extras.RemoveAll(x => x.Room.Id == cfg.Id);
        if (vm.FilesKnown)
            Extras.AddRange(vm.RawFiles.Where(f => !Used(f)).Select(f => new Extra(cfg, false, f)));
        if (hasBackup && vm.BackupFilesKnown)
            Extras.AddRange(vm.BackupRawFiles.Where(f => !Used(f)).Select(f => new Extra(cfg, true, f)));

        await WriteManifestAsync(vm, cfg, backup: false, mainActions);
        if (hasBackup) await WriteManifestAsync(vm, cfg, backup: true, backupActions);
        if (requestedFromRoom)
            _s.Log("Sync check", cfg.Name, "",
                "Asked for from the room. " + (lines.Count == 0 ? "Everything matches." : string.Join(" ", lines)), null);
        return lines;

        // A file counts as used when it was added in the room or matches a Sent, Queued or Sending
        // deck by name (case ignored) and by folder-or-file kind; a name match of the wrong kind
        // is still an extra.
        bool Used(RoomFile f) => f.AddedInRoom || _s.Decks.Any(d => d.RoomId == cfg.Id && d.SentAsFolder == f.IsFolder &&
            string.Equals(d.SentName, f.Name, StringComparison.OrdinalIgnoreCase) &&
            d.Status is DeckStatus.Sent or DeckStatus.Queued or DeckStatus.Sending);
    }

    /// <summary>Moves each extra into _removed on its machine; failures are reported.</summary>
    public async Task<List<string>> RemoveExtrasAsync(IEnumerable<Extra> extras)
    {
        var errors = new List<string>();
        var account = _s.Config.AccountName;
        // Grouped by room and machine so the share is connected once per group, not once per file.
        foreach (var g in extras.GroupBy(x => (x.Room.Id, x.Backup)))
        {
            var room = g.First().Room;
            var folder = SharePaths.LocalOrNull(g.Key.Backup ? room.BackupDestination : room.PrimaryDestination);
            // Groups whose destination gives no local path are skipped silently and stay in
            // Extras.
            if (folder == null) continue;
            var items = g.ToList();
            var failed = await Task.Run(() =>
            {
                var f = new List<string>();
                var err = ShareConnector.Ensure(folder, account, CredentialStore.LoadPassword());
                // A failed connection marks every item in the group as failed with the same
                // message.
                if (err != null) return items.Select(x => $"{x.Label}: {err}").ToList();
                foreach (var x in items)
                    try { Protocol.MoveToRemoved(folder, x.File.Name, x.File.IsFolder); }
                    catch (Exception ex) { f.Add($"{x.Label}: {ex.Message}"); }
                return f;
            });
            errors.AddRange(failed);
            // A move counts as done when no error line starts with its label, since each error
            // line begins with "Label: ".
            var done = items.Where(x => !failed.Any(f => f.StartsWith(x.Label + ": "))).ToList();
            if (done.Count > 0)
                _s.Log("Removed from room", room.Name, "",
                    $"Moved to _removed on the {(g.Key.Backup ? "backup" : room.HasBackup ? "main" : "room")} machine: {string.Join(", ", done.Select(x => x.File.Name))}", null);
            Extras.RemoveAll(x => done.Contains(x));
        }
        // Rescan all rooms so the moved files drop out of the file lists.
        _s.Monitor.CheckAll(true);
        return errors;
    }

    private Task WriteManifestAsync(RoomVm vm, RoomConfig cfg, bool backup, List<string> actions)
    {
        var folder = SharePaths.Local(backup ? cfg.BackupDestination! : cfg.PrimaryDestination);
        // Nothing is written for an offline machine; the Task.Run below swallows all errors so a
        // failed write never breaks the sync.
        if ((backup ? vm.BackupOnline : vm.Online) != true) return Task.CompletedTask;
        var manifest = new SyncManifest
        {
            GeneratedAt = DateTime.UtcNow,
            ForRequest = backup ? vm.BackupRefreshHandled : vm.MainRefreshHandled,
            RoomName = cfg.Name,
            Role = backup ? RoomRoles.Backup : RoomRoles.Main,
            Operator = _s.OperatorName,
            Actions = actions,
            Decks = _s.Decks.Where(d => d.RoomId == cfg.Id && d.SentName != null &&
                                         d.Status is DeckStatus.Sent or DeckStatus.Queued or DeckStatus.Sending).Select(d => new ManifestDeck
            {
                Name = d.SentName!, IsFolder = d.SentAsFolder,
                Size = d.SentAsFolder ? 0 : d.SizeOnRoomPc,
                Used = d.IsUsed, AddedInRoom = d.AddedInRoom,
                Pending = d.Status != DeckStatus.Sent || (backup && d.BackupPending),
            }).ToList()
        };
        var account = _s.Config.AccountName;
        return Task.Run(() =>
        {
            try
            {
                if (ShareConnector.Ensure(folder, account, CredentialStore.LoadPassword()) == null)
                    manifest.Write(folder);
            }
            catch { }
        });
    }

    private static RoomFile? Find(List<RoomFile> files, Deck d)
        => files.FirstOrDefault(f => string.Equals(f.Name, d.SentName, StringComparison.OrdinalIgnoreCase) && f.IsFolder == d.SentAsFolder);

    /// <summary>A folder or file in a room that SlideDeckManager did not put there.</summary>
    public sealed record Extra(RoomConfig Room, bool Backup, RoomFile File)
    {
        public string Label => $"{Room.Name}{(Backup ? " (backup)" : Room.HasBackup ? " (main)" : "")}: {File.Name}{(File.IsFolder ? "/" : "")}";
    }
}
