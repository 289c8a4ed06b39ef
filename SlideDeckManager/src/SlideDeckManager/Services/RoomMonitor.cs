/*
 * Polls every configured room on a five-second UI timer, starting each room's check without
 * awaiting it so rooms run concurrently. For each room, CheckAsync probes the primary and optional
 * backup shares and fetches client status. It takes the file listing either from that status or by
 * reading the folder with stored credentials, throttled to 15 seconds unless forced. It then hands
 * the room to AppState's file refresh, room-added check and used-sync. The per-room Checking flag
 * keeps checks from overlapping, and RefreshRoomAsync waits on it before forcing a full check.
 */
using SlideDeckManager.Models;
using Sdm.Shared;

namespace SlideDeckManager.Services;

/// <summary>Ping / status / file listing loop, every 5s, rooms checked in parallel.</summary>
public sealed class RoomMonitor
{
    readonly AppState _s;
    readonly UiTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    public RoomMonitor(AppState state)
    {
        _s = state;
        // The handler is attached and the timer started in the constructor, so polling begins as
        // soon as the monitor exists.
        _timer.Tick += (_, _) => CheckAll();
        _timer.Start();
    }

    public void CheckAll(bool forceListing = false)
    {
        // ToList snapshots the rooms so the loop reads a fixed list, and the returned tasks are
        // not awaited.
        foreach (var vm in _s.Rooms.ToList()) CheckAsync(vm, forceListing);
    }

    public async Task RefreshRoomAsync(RoomVm vm)
    {
        // wait briefly if a normal check is running; then check immediately
        for (int i = 0; i < 100 && vm.Checking; i++) await Task.Delay(100);
        await CheckAsync(vm, forceListing: true);
    }

    void HandleRefreshRequests(RoomVm vm)
    {
        bool any = false;
        var main = vm.Client?.RefreshRequestedAt;
        // Only a timestamp different from the last handled one counts, so one request from a
        // client triggers one sync, not one per poll.
        if (main != null && main != vm.MainRefreshHandled) { vm.MainRefreshHandled = main; any = true; }
        var back = vm.BackupClient?.RefreshRequestedAt;
        if (back != null && back != vm.BackupRefreshHandled) { vm.BackupRefreshHandled = back; any = true; }
        if (any) _ = _s.Sync.SyncRoomAsync(vm, requestedFromRoom: true);
    }

    async Task CheckAsync(RoomVm vm, bool forceListing)
    {
        // A room already being checked is skipped, not queued.
        if (vm.Checking) return;
        vm.Checking = true;
        try
        {
            var cfg = vm.Config;
            var host = Protocol.HostFromUnc(cfg.PrimaryDestination);
            var folder = SharePaths.Local(cfg.PrimaryDestination);

            bool online = await SendService.IsReachableAsync(folder);
            vm.Online = online;

            // Backup: reachability, then status from its client if it is reachable.
            if (cfg.BackupDestination is { } bdest)
            {
                bool backupOnline = await SendService.IsReachableAsync(SharePaths.Local(bdest));
                vm.BackupOnline = backupOnline;
                var bhost = Protocol.HostFromUnc(bdest);
                // Status is fetched only when the backup is reachable and a host could be taken
                // from its path; otherwise it is cleared to null.
                vm.BackupClient = backupOnline && bhost != null ? await Protocol.GetStatusAsync(bhost) : null;
                await ListBackupAsync(vm, cfg, backupOnline, forceListing);
            }
            else { vm.BackupOnline = null; vm.BackupClient = null; vm.BackupFilesKnown = false; }

            RoomStatus? status = null;
            if (online && host != null) status = await Protocol.GetStatusAsync(host);
            vm.Client = status;

            // learn the real room name if it changed on the client
            if (status != null && cfg.ClientId != null && status.ClientId == cfg.ClientId
                && !string.IsNullOrWhiteSpace(status.RoomName) && status.RoomName != cfg.Name)
                _s.RenameRoomFromClient(cfg.Id, status.RoomName);

            // Offline rooms are marked as having unknown files, but the downstream refresh and
            // syncs still run; the early return skips HandleRefreshRequests.
            if (!online)
            {
                vm.FilesKnown = false;
                _s.RefreshRoomFiles(vm);
                await _s.RoomAdded.CheckAsync(vm);
                await _s.UsedSync.SyncAsync(vm);
                return;
            }

            // The status listing is reused only without a subfolder and when the paths match
            // ignoring case and trailing backslashes, e.g. "D:\Decks\" equals "d:\decks".
            if (status != null && string.IsNullOrWhiteSpace(cfg.Subfolder)
                && string.Equals(status.SharePath.TrimEnd('\\'), cfg.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                // status already carries the folder listing
                vm.RawFiles = status.Files;
                vm.FilesKnown = true;
                vm.LastListing = DateTime.Now;
            }
            else if (forceListing || DateTime.Now - vm.LastListing > TimeSpan.FromSeconds(15))
            {
                // listing goes through the authenticated handle, off the UI thread
                var account = _s.Config.AccountName;
                var files = await Task.Run(() =>
                {
                    try
                    {
                        var pass = CredentialStore.LoadPassword();
                        // A non-null result from Ensure means the connection failed, so null marks
                        // the listing as unknown, while a missing directory yields a known empty
                        // list.
                        if (ShareConnector.Ensure(folder, account, pass) != null) return null; // unreachable → unknown
                        return Directory.Exists(folder) ? Protocol.ListDeckFolder(folder) : new List<RoomFile>();
                    }
                    catch { return null; }
                });
                // A null listing leaves FilesKnown false with an empty list, so consumers never
                // get a null RawFiles.
                vm.FilesKnown = files != null;
                vm.RawFiles = files ?? new List<RoomFile>();
                vm.LastListing = DateTime.Now;
            }
            _s.RefreshRoomFiles(vm);
            await _s.RoomAdded.CheckAsync(vm);
            await _s.UsedSync.SyncAsync(vm);
        }
        finally { vm.Checking = false; }
        // Runs after the finally block, so Checking is already false when any sync starts; a
        // thrown exception or the offline return skips it.
        HandleRefreshRequests(vm);
    }

    // Backup listing: via the backup's own client when its share path matches, else a
    // direct read with our own credentials against the full backup destination path.
    async Task ListBackupAsync(RoomVm vm, RoomConfig cfg, bool online, bool force)
    {
        if (!online) { vm.BackupFilesKnown = false; return; }
        var bs = vm.BackupClient;
        if (bs != null && string.IsNullOrWhiteSpace(cfg.Subfolder)
            && string.Equals(bs.SharePath.TrimEnd('\\'), cfg.BackupPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            vm.BackupRawFiles = bs.Files;
            vm.BackupFilesKnown = true;
            vm.BackupLastListing = DateTime.Now;
            return;
        }
        // Unlike the primary, a fresh listing is skipped only when under 15 seconds old.
        if (!force && DateTime.Now - vm.BackupLastListing < TimeSpan.FromSeconds(15)) return;
        // BackupDestination is non-null here because CheckAsync calls this only inside its
        // BackupDestination branch.
        var folder = SharePaths.Local(cfg.BackupDestination!);
        var account = _s.Config.AccountName;
        var files = await Task.Run(() =>
        {
            try
            {
                var pass = CredentialStore.LoadPassword();
                if (ShareConnector.Ensure(folder, account, pass) != null) return null;
                return Directory.Exists(folder) ? Protocol.ListDeckFolder(folder) : new List<RoomFile>();
            }
            catch { return null; }
        });
        vm.BackupFilesKnown = files != null;
        vm.BackupRawFiles = files ?? new List<RoomFile>();
        vm.BackupLastListing = DateTime.Now;
    }
}
