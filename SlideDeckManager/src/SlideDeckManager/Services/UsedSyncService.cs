namespace SlideDeckManager.Services;

using Sdm.Shared;
using SlideDeckManager.Models;

/// <summary>
/// Keeps the used-deck lists on a room's main and backup machines in step with
/// the app.
/// </summary>
public sealed class UsedSyncService
{
    private readonly AppState _s;

    private readonly HashSet<string> _running = new();

    public UsedSyncService(AppState s) => _s = s;

    /// <summary>
    /// Takes a used mark (or its removal) reported by either machine into the deck, then lines up
    /// both machines' used.json with it. Only what the machines report is recorded as seen, so a
    /// mark this service writes is not taken back as news. Runs on the UI thread; never throws.
    /// </summary>
    public async Task SyncAsync(RoomVm vm)
    {
        var cfg = _s.Config.Room(vm.Id);
        // A room switched off (a wipe does that) gets nothing written back.
        if (cfg is null || !cfg.Enabled || !_running.Add(vm.Id)) return;
        try
        {
            var main = vm.FilesKnown ? vm.RawFiles : null;
            var backup = cfg.BackupDestination != null && vm.BackupFilesKnown ? vm.BackupRawFiles : null;
            if (main is null && backup is null) return;
            var marks = new[] { new List<RoomFile>(), new List<RoomFile>() };
            var returns = new[] { new List<string>(), new List<string>() };
            bool anyChanged = false;
            foreach (var d in _s.Decks.Where(d => d.RoomId == vm.Id && d.Status == DeckStatus.Sent && d.SentName != null).ToList())
            {
                RoomFile? fm = main is null ? null : Find(main, d), fb = backup is null ? null : Find(backup, d);
                bool? nowMain = fm?.UsedAt.HasValue, nowBackup = fb?.UsedAt.HasValue;
                var (used, source) = UsedRules.Decide(d.IsUsed, d.UsedOnMain, nowMain, d.UsedOnBackup, nowBackup);
                bool changed = false;
                if (used != d.IsUsed)
                {
                    d.UsedAt = used ? (source == "main" ? fm : fb)!.UsedAt : null;
                    var machine = cfg.BackupDestination == null ? "room machine" : source + " machine";
                    _s.Log(used ? "Marked used" : "Used mark removed", d, $"{(used ? "Marked as used" : "Unmarked")} on the {machine}");
                    changed = anyChanged = true;
                }
                if (nowMain != null && nowMain != d.UsedOnMain) { d.UsedOnMain = nowMain; changed = true; }
                if (nowBackup != null && nowBackup != d.UsedOnBackup) { d.UsedOnBackup = nowBackup; changed = true; }
                if (changed) { d.ChangedDisplay(); _s.Save(d); }
                foreach (var (f, now, i) in new[] { (fm, nowMain, 0), (fb, nowBackup, 1) })
                    if (f != null && now != used) { if (used) marks[i].Add(f); else returns[i].Add(f.Name); }
            }
            if (anyChanged) _s.RaiseQueueChanged();

            var account = _s.Config.AccountName;
            for (int i = 0; i < 2; i++)
            {
                if (marks[i].Count + returns[i].Count == 0) continue;
                // used.json is rewritten at most every 30 s a machine: a status may still show the
                // old marks for a moment after the write.
                var last = i == 0 ? vm.MainUsedWriteAt : vm.BackupUsedWriteAt;
                if (DateTime.Now - last < TimeSpan.FromSeconds(30)) continue;
                if (i == 0) vm.MainUsedWriteAt = DateTime.Now; else vm.BackupUsedWriteAt = DateTime.Now;
                var folder = SharePaths.Local(i == 0 ? cfg.PrimaryDestination : cfg.BackupDestination!);
                var (m, r) = (marks[i], returns[i]);
                await Task.Run(() =>
                {
                    try
                    {
                        if (ShareConnector.Ensure(folder, account, CredentialStore.LoadPassword()) != null) return;
                        if (m.Count > 0) UsedDecks.Mark(folder, m);
                        if (r.Count > 0) UsedDecks.Return(folder, r);
                    }
                    catch { }   // the next pass tries again
                });
            }
        }
        catch { }
        finally { _running.Remove(vm.Id); }
    }

    /// <summary>
    /// Matches by name ignoring case and by folder-or-file kind, the same rule as SyncService.Find.
    /// </summary>
    private static RoomFile? Find(List<RoomFile> files, Deck d)
        => files.FirstOrDefault(f => string.Equals(f.Name, d.SentName, StringComparison.OrdinalIgnoreCase) && f.IsFolder == d.SentAsFolder);
}
