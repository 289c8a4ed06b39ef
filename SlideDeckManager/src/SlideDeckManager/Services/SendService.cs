/*
 * Moves decks from the library onto room PC shares and keeps the room copies in step. A
 * five-second timer and Kick both run PumpAsync, which takes four passes in order: queued sends,
 * pending backup copies, pending read-me rewrites, then the desktop image. Each send connects to
 * the share and plans names against what is already there. It archives what the plan displaces,
 * copies the file or slide folder, writes a read-me, and records the result on the Deck. A deck
 * that can't go yet stays Queued with a reason in LastError, so the next tick tries it again. A
 * deck with a problem no retry can solve becomes Issue, which drops it out of the first pass.
 */
using SlideDeckManager.Models;
using SlideDeckManager.Platform;
using Sdm.Shared;

namespace SlideDeckManager.Services;

/// <summary>
/// Delivers decks to the room PC(s). Decks queued while a room PC is unreachable send themselves
/// once it comes back, and failed sends retry every five seconds. Rooms that use slide images get
/// the deck as a folder of PNG slides instead.
/// </summary>
public sealed class SendService
{
    private readonly AppState _s;
    /// <summary>
    /// Set for the whole of a pump, so a tick or Kick that arrives while a long copy is still
    /// awaited returns at once instead of starting a second pass over the same decks.
    /// </summary>
    private bool _busy;
    private readonly UiTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    // Desktop images we have already tried to copy to each destination:
    // stamp sent, when, and whether the attempt worked.
    private readonly Dictionary<string, (string Stamp, DateTime At, bool Done)> _desktopSync = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _desktopFailLogged = new(StringComparer.OrdinalIgnoreCase);

    public SendService(AppState state)
    {
        _s = state;
        _timer.Tick += async (_, _) => await PumpAsync();
        _timer.Start();
    }

    /// <summary>
    /// Sending is counted as well as Queued, and so is a sent deck whose backup copy hasn't landed,
    /// so the count only drops once every copy is in place.
    /// </summary>
    public int QueuedCount => _s.Decks.Count(d => d.Status is DeckStatus.Queued or DeckStatus.Sending || d.BackupPending);

    /// <summary>Kick an immediate attempt instead of waiting for the next tick.</summary>
    public void Kick() => _ = PumpAsync();

    public async Task PumpAsync()
    {
        // Plain flag check with no lock; any overlapping call is dropped rather than waiting its
        // turn.
        if (_busy) return;
        _busy = true;
        try
        {
            // Each pass filters into a list before it starts, because sending changes Status and
            // BackupPending while the loop runs. The second list is built after the first pass
            // ends, so a backup that failed inside SendAsync is retried again in this same pump.
            foreach (var deck in _s.Decks.Where(d => d.Status == DeckStatus.Queued).ToList())
                await SendAsync(deck);
            foreach (var deck in _s.Decks.Where(d => d.Status == DeckStatus.Sent && d.BackupPending).ToList())
                await SendBackupAsync(deck);
            foreach (var deck in _s.Decks.Where(d => d.Status == DeckStatus.Sent && d.InfoPending).ToList())
                await PushInfoAsync(deck);
            await SyncDesktopImagesAsync();
        }
        finally
        {
            _busy = false;
            // Raised in finally so the queue display refreshes even when a pass throws partway
            // through.
            _s.RaiseQueueChanged();
        }
    }

    /// <summary>Forgets which desktop images have been pushed, so the next pump sends them again.</summary>
    public void ResetDesktopSync()
    {
        // Clearing _desktopFailLogged as well means a destination that is still failing gets
        // announced again once.
        _desktopSync.Clear();
        _desktopFailLogged.Clear();
    }

    /// <summary>
    /// Pushes the configured desktop image (or its removal) to the folders of every enabled room,
    /// once per image and destination.
    /// </summary>
    private async Task SyncDesktopImagesAsync()
    {
        string? image = _s.Config.DesktopIfPresent;
        // The stamp is only the image's file name, or "none" when there is no image. Swapping in a
        // different file with the same name is not seen as a change.
        string stamp = image is null ? "none" : Path.GetFileName(image);
        string account = _s.Config.AccountName;
        string? password = null;
        foreach (var room in _s.Config.Rooms.Where(r => r.Enabled))
        {
            // Primary and backup folders are handled alike; blank paths are skipped and the rest
            // are turned into local share paths.
            foreach (var root in new[] { room.Path, room.BackupPath }.Where(p => !string.IsNullOrWhiteSpace(p)).Select(SharePaths.Local))
            {
                // A destination that failed is retried about every 30 seconds on its own,
                // and the problem is only announced once instead of on every five-second tick.
                if (_desktopSync.TryGetValue(root, out var done) && done.Stamp == stamp && (done.Done || DateTime.Now - done.At < TimeSpan.FromSeconds(30)))
                    continue;
                if (!await IsReachableAsync(root))
                {
                    // Unreachable counts as a failed attempt for the 30-second wait, but it isn't
                    // logged.
                    _desktopSync[root] = (stamp, DateTime.Now, false);
                    continue;
                }
                // The password is read at most once per pass, and only when some destination is
                // actually reachable.
                password ??= CredentialStore.LoadPassword();
                // Copied into non-null locals so the lambda below captures fixed values.
                string pw = password, eventName = _s.Config.EventName;
                var (ok, copied, problem) = await Task.Run(() =>
                {
                    try
                    {
                        Connect(root, account, pw);
                        // PushDesktopImage reports whether it copied or removed anything. When it
                        // reports false, the destination is recorded as done and no log line is
                        // written.
                        return (true, ShareFiles.PushDesktopImage(root, image, eventName), (string?)null);
                    }
                    catch (Exception ex) { return (false, false, ex.Message); }
                });
                _desktopSync[root] = (stamp, DateTime.Now, ok);
                // A success re-arms the one-time failure message for this destination.
                if (ok) _desktopFailLogged.Remove(root);
                if (copied) _s.Log(image is null ? "Desktop image removed" : "Desktop image sent", room.Name, detail: (image is null ? "" : Path.GetFileName(image) + " is ready on the room PC"));
                else if (!ok && _desktopFailLogged.Add(root)) _s.Log("Desktop image failed", room.Name, detail: problem + " Retrying automatically.");
            }
        }
    }

    /// <summary>Opens the share with the event account; throws when that doesn't work.</summary>
    private static void Connect(string folder, string account, string password)
    {
        // Ensure returns a problem text rather than throwing. Turning that into an IOException
        // lets every caller handle connection and copy failures in the same catch.
        string? problem = ShareConnector.Ensure(folder, account, password, false);
        if (problem is not null) throw new IOException(problem);
    }

    public static async Task<bool> IsReachableAsync(string folder)
    {
        // If the platform can't see the path as a share, fall back to whether its root exists.
        string? host = IPlatform.Current.HostOf(folder);
        // GetPathRoot gives null or empty for a relative path, and the pattern turns that into
        // false instead of checking an empty path.
        if (host is null) return Path.GetPathRoot(folder) is { Length: > 0 } root && Directory.Exists(root);
        // Only the SMB probe's answer is used here; whether the folder itself exists is left to
        // the copy.
        return await Protocol.IsSmbReachableAsync(host, 1500);
    }

    private async Task SendAsync(Deck deck)
    {
        var room = _s.Config.Room(deck.RoomId);
        // A missing or disabled room leaves the deck Queued, so it sends by itself once a room is
        // chosen or switched back on.
        if (room is null || !room.Enabled)
        {
            SetWaiting(deck, room is null ? "Choose a room for this deck." : $"{room.Name} is switched off in Settings.");
            return;
        }
        if (deck.NeedsConversion && deck.ConvertedPath is null)
        {
            // A Keynote deck keeps waiting until its preview state carries the failure prefix. A
            // PDF waits only while its state is Pending or Working; any other state falls through
            // to Issue.
            if (deck.Kind == "keynote" && !deck.PreviewState.StartsWith(KeynoteService.FailedPrefix))
                SetWaiting(deck, "Waiting for the Keynote deck to be converted to PowerPoint on a Mac with Keynote. It will send automatically.");
            else if (deck.Kind == "pdf" && deck.PreviewState is "Pending" or "Working")
                SetWaiting(deck, "Waiting for the PDF to be converted to PowerPoint. It will send automatically.");
            else
            {
                // Issue, unlike waiting, takes the deck out of the first pump pass, so it isn't
                // retried until something sets it back to Queued.
                deck.Status = DeckStatus.Issue;
                deck.LastError = $"The {(deck.Kind == "keynote" ? "Keynote deck" : "PDF")} couldn't be converted to PowerPoint, so it wasn't sent. Try Redo preview.";
                _s.Save(deck);
                _s.Log("Send failed", deck, deck.LastError);
            }
            return;
        }
        if (!File.Exists(deck.SendPath))
        {
            deck.Status = DeckStatus.Issue;
            deck.LastError = "The library copy of this file is missing.";
            _s.Save(deck);
            _s.Log("Send failed", deck, deck.LastError);
            return;
        }
        // Reachability and the send itself use only the primary destination; the backup copy
        // follows later through SendBackupAsync.
        string folder = SharePaths.Local(room.PrimaryDestination);
        if (!await IsReachableAsync(folder))
        {
            SetWaiting(deck, $"Waiting for {room.Name}: the room PC isn't reachable. It will send automatically.");
            return;
        }

        // Set before choosing between the file and slide-image routes, so both show as Sending
        // with progress from zero.
        deck.Status = DeckStatus.Sending;
        deck.Progress = 0;
        var progress = new Progress<double>(p => deck.Progress = p);
        string account = _s.Config.AccountName;
        string password = CredentialStore.LoadPassword();
        // Pattern precedence makes this "kind is one of the three" AND "room uses slide images".
        // Other kinds always go as a plain file.
        if (deck.Kind is "pptx" or "pdf" or "keynote" && await _s.UsesSlideImagesAsync(room))
        {
            await SendSlidesAsync(deck, room, folder, account, password, progress);
            return;
        }
        // Only a name from an earlier file send is passed as previous. A deck last sent as a slide
        // folder is planned as if new.
        string? previous = deck.SentAsFolder ? null : deck.SentName;
        try
        {
            (string final, IReadOnlyList<string> archived) = await Task.Run(() =>
            {
                Connect(folder, account, password);
                Directory.CreateDirectory(folder);
                // The plan is worked out from the names on the share right now, then its ToArchive
                // names are moved out before the copy. Read-mes of archived decks are deleted so
                // none describes a deck no longer in the folder.
                SendPlan plan = Versioning.Plan(ShareFiles.ListNames(folder), deck.SendName, previous);
                ShareFiles.Archive(folder, plan.ToArchive);
                foreach (string name in plan.ToArchive) DeckInfo.Delete(folder, name);
                ShareFiles.CopySafely(deck.SendPath, folder, plan.FinalName, progress);
                TryWriteInfo(folder, BuildInfo(deck, plan.FinalName, asImages: false));
                return (plan.FinalName, plan.ToArchive);
            });
            deck.SentName = final;
            deck.SentAsFolder = false;
            deck.SentAt = DateTime.Now;
            // Only the primary is recorded here; SendBackupAsync widens it to "primary,backup"
            // once the mirror lands.
            deck.SentTargets = "primary";
            deck.BackupPending = room.BackupDestination != null;
            deck.LastError = null;
            deck.Progress = 100;
            deck.Status = DeckStatus.Sent;
            _s.Save(deck);
            // Called after this deck is saved, so other decks whose names were just archived
            // become Replaced.
            MarkReplaced(deck, room, archived, final, folders: false);
            // Resent is reported when the plan kept the same name as before.
            string action = previous == final ? $"Resent as {final}" : $"Sent as {final}";
            if (archived.Count > 0) action += $"; moved {string.Join(", ", archived)} to _old";
            _s.Log(previous == final ? "Resent" : "Sent", deck, action);
            if (deck.BackupPending) await SendBackupAsync(deck);
        }
        catch (Exception ex)
        {
            // The cached connection is dropped so the next attempt connects again instead of
            // reusing one that may be broken.
            ShareConnector.Forget(folder);
            deck.Progress = 0;
            string summary = $"Send to {room.Name} failed: {ex.Message} Retrying automatically.";
            // The summary includes the exception message, so it only matches LastError when the
            // same failure repeats. Example: five ticks failing with the same message give one log
            // entry, and a new message logs again.
            bool firstFailure = deck.LastError != summary;
            SetWaiting(deck, summary);
            if (firstFailure) _s.Log("Send failed", deck, ex.Message);
        }
    }

    /// <summary>Older decks of the same type that a newer one just replaced on this room.</summary>
    private void MarkReplaced(Deck deck, RoomConfig room, IEnumerable<string> archived, string newName, bool folders)
    {
        // Compared case-insensitively; only decks in the same room, still Sent, of the same shape
        // (file or folder) and whose SentName was archived are touched.
        var names = new HashSet<string>(archived, StringComparer.OrdinalIgnoreCase);
        foreach (var other in _s.Decks.Where(d => d != deck && d.RoomId == deck.RoomId && d.Status == DeckStatus.Sent
            && d.SentName is not null && d.SentAsFolder == folders && names.Contains(d.SentName!)).ToList())
        {
            other.Status = DeckStatus.Replaced;
            // Cleared so the pump won't push a backup copy of a deck that has been superseded.
            other.BackupPending = false;
            _s.Save(other);
            _s.Log("Replaced", other, $"{other.SentName} moved to _old on {room.Name}; newer version {newName} sent");
        }
    }

    private async Task SendSlidesAsync(Deck deck, RoomConfig room, string folder, string account, string password, IProgress<double> progress)
    {
        string images;
        // The images are rendered before anything is connected or archived. A render failure ends
        // as Issue, with no retry, and leaves the share untouched.
        try { images = await _s.Preview.RenderSlideImagesAsync(deck); }
        catch (Exception ex)
        {
            deck.Progress = 0;
            deck.Status = DeckStatus.Issue;
            deck.LastError = $"{room.Name} has no PowerPoint, and the slides couldn't be made into pictures: {ex.Message}";
            _s.Save(deck);
            _s.Log("Send failed", deck, deck.LastError);
            return;
        }
        // The folder is named after the send name without its extension, e.g. "Keynote.pptx"
        // becomes folder "Keynote".
        string folderName = Path.GetFileNameWithoutExtension(deck.SendName);
        // The mirror of SendAsync: only a previous folder send is handed to the folder planner.
        string? previous = deck.SentAsFolder ? deck.SentName : null;
        try
        {
            (string final, IReadOnlyList<string> archived, int slides) = await Task.Run(() =>
            {
                Connect(folder, account, password);
                Directory.CreateDirectory(folder);
                SendPlan plan = Versioning.PlanFolder(ShareFiles.ListFolderNames(folder), folderName, previous);
                ShareFiles.ArchiveFolders(folder, plan.ToArchive);
                foreach (string name in plan.ToArchive) DeckInfo.Delete(folder, name);
                // The returned slide count is only used for the log line.
                int count = ShareFiles.CopyFolderSafely(images, folder, plan.FinalName, progress);
                TryWriteInfo(folder, BuildInfo(deck, plan.FinalName, asImages: true));
                return (plan.FinalName, plan.ToArchive, count);
            });
            deck.SentName = final;
            deck.SentAsFolder = true;
            deck.SentAt = DateTime.Now;
            deck.SentTargets = "primary";
            deck.BackupPending = room.BackupDestination != null;
            deck.LastError = null;
            deck.Progress = 100;
            deck.Status = DeckStatus.Sent;
            _s.Save(deck);
            MarkReplaced(deck, room, archived, final, folders: true);
            string action = $"{(previous == final ? "Resent" : "Sent")} as {slides} PNG slides (1920×1080) in folder {final} — {room.Name} has no PowerPoint";
            if (archived.Count > 0) action += $"; moved folder {string.Join(", ", archived)} to _old";
            _s.Log(previous == final ? "Resent" : "Sent", deck, action);
            if (deck.BackupPending) await SendBackupAsync(deck);
        }
        catch (Exception ex)
        {
            ShareConnector.Forget(folder);
            deck.Progress = 0;
            string summary = $"Send to {room.Name} failed: {ex.Message} Retrying automatically.";
            bool firstFailure = deck.LastError != summary;
            SetWaiting(deck, summary);
            if (firstFailure) _s.Log("Send failed", deck, ex.Message);
        }
    }

    /// <summary>Pulls a deck back off the room's show PC(s) and takes it out of the running order.</summary>
    public async Task<string?> PullBackAsync(Deck deck)
    {
        var room = _s.Config.Room(deck.RoomId);
        // Returns null on success, otherwise a message for the operator. Every early return leaves
        // the deck's recorded send state unchanged.
        if (room is null || deck.SentName is null) return "This deck isn't on a room PC.";
        // Only destinations listed in SentTargets are visited. If that field is null, the primary
        // alone is assumed.
        string[] targets = (deck.SentTargets ?? "primary").Split(',', StringSplitOptions.RemoveEmptyEntries);
        string name = deck.SentName;
        bool asFolder = deck.SentAsFolder;
        string account = _s.Config.AccountName, password = CredentialStore.LoadPassword();
        var problems = new List<string>();
        foreach ((string key, string folder) in room.Destinations().Where(d => targets.Contains(d.Role)).Select(d => (d.Role, SharePaths.Local(d.Destination))))
        {
            if (!await IsReachableAsync(folder))
            {
                // A primary that can't be reached stops the whole pull-back, while backup problems
                // are only collected and added to the log line.
                if (key == "primary") return $"{room.Name}'s PC isn't reachable, so the deck can't be pulled back right now.";
                problems.Add("backup PC offline — remove it there by hand");
                continue;
            }
            try
            {
                bool removed = await Task.Run(() =>
                {
                    Connect(folder, account, password);
                    string source = Path.Combine(folder, name);
                    string withdrawn = Path.Combine(folder, "_withdrawn");
                    // Pulling the deck back removes it from the running order, so its read-me goes too.
                    DeckInfo.Delete(folder, name);
                    if (asFolder)
                    {
                        if (!Directory.Exists(source)) return false;
                        Directory.CreateDirectory(withdrawn);
                        // The target path inside _withdrawn comes from Versioning.UniqueDirPath,
                        // and for files from UniquePath below.
                        Directory.Move(source, Versioning.UniqueDirPath(withdrawn, name));
                        return true;
                    }
                    if (!File.Exists(source)) return false;
                    Directory.CreateDirectory(withdrawn);
                    File.Move(source, Versioning.UniquePath(withdrawn, name));
                    return true;
                });
                // A deck already missing is noted but doesn't stop the pull-back.
                if (!removed) problems.Add($"{name} was already gone from the {key} PC");
            }
            catch (Exception ex)
            {
                ShareConnector.Forget(folder);
                if (key == "primary") return $"Couldn't pull back from {room.Name}: {ex.Message}";
                problems.Add($"backup: {ex.Message}");
            }
        }
        // Reached only when the primary didn't fail; the deck is then treated as off every room
        // PC.
        deck.SentName = null;
        deck.SentAsFolder = false;
        deck.SentTargets = null;
        deck.SentAt = null;
        deck.BackupPending = false;
        // The deck goes back to checked if it had been checked before, otherwise to new.
        deck.Status = deck.CheckedAt is null ? DeckStatus.New : DeckStatus.Checked;
        _s.Save(deck);
        _s.Log("Pulled back", deck, $"Moved {(asFolder ? "folder " : "")}{name} to _withdrawn on {room.Name}" + (problems.Count > 0 ? $" ({string.Join("; ", problems)})" : ""));
        return null;
    }

    /// <summary>The mirror copy on the room's backup PC — best effort, retried until it lands.</summary>
    private async Task SendBackupAsync(Deck deck)
    {
        var room = _s.Config.Room(deck.RoomId);
        string? folder = SharePaths.LocalOrNull(room?.BackupDestination);
        // With nothing to mirror to or nothing sent, the pending flag is cleared so the pump stops
        // coming back.
        if (room is null || folder is null || deck.SentName is null)
        {
            deck.BackupPending = false;
            _s.Save(deck);
            return;
        }
        // BackupPending stays true, so the pump's second pass tries again on a later tick.
        if (!await IsReachableAsync(folder)) return; // the normal retry comes back to this

        string account = _s.Config.AccountName, password = CredentialStore.LoadPassword();
        string name = deck.SentName;
        try
        {
            // Slide folders are rendered again here rather than reused from the primary send.
            string? images = deck.SentAsFolder ? await _s.Preview.RenderSlideImagesAsync(deck) : null;
            bool asFolder = deck.SentAsFolder;
            var info = BuildInfo(deck, name, asFolder);
            IReadOnlyList<string> archived = await Task.Run(() =>
            {
                Connect(folder, account, password);
                Directory.CreateDirectory(folder);
                if (asFolder)
                {
                    // The fixed planners keep the primary's final name, so both PCs hold the deck
                    // under the same name.
                    SendPlan plan = Versioning.PlanFolderFixed(ShareFiles.ListFolderNames(folder), name);
                    ShareFiles.ArchiveFolders(folder, plan.ToArchive);
                    foreach (string old in plan.ToArchive) DeckInfo.Delete(folder, old);
                    ShareFiles.CopyFolderSafely(images!, folder, name, null);
                    TryWriteInfo(folder, info);
                    return plan.ToArchive;
                }
                else
                {
                    SendPlan plan = Versioning.PlanFixed(ShareFiles.ListNames(folder), name);
                    ShareFiles.Archive(folder, plan.ToArchive);
                    foreach (string old in plan.ToArchive) DeckInfo.Delete(folder, old);
                    ShareFiles.CopySafely(deck.SendPath, folder, name, null);
                    TryWriteInfo(folder, info);
                    return plan.ToArchive;
                }
            });
            deck.SentTargets = "primary,backup";
            deck.BackupPending = false;
            // ChangedDisplay is called because only SentTargets and BackupPending change here, not
            // Status.
            deck.ChangedDisplay();
            _s.Save(deck);
            _s.Log("Sent to backup", deck, $"Copied {name} to the backup PC" + (archived.Count > 0 ? $"; moved {string.Join(", ", archived)} to _old" : ""));
        }
        catch (Exception ex)
        {
            ShareConnector.Forget(folder);
            // Unlike primary sends, every failed backup attempt is logged, and BackupPending stays
            // set for the next pump.
            _s.Log("Backup send failed", deck, ex.Message);
        }
    }

    private DeckInfo BuildInfo(Deck deck, string nameOnShare, bool asImages)
    {
        string media = deck.MediaInfo;
        // Media from the deck isn't carried in PNG slides, so the read-me says so instead of
        // implying the media came along.
        if (asImages && media.Length > 0) media += " — not included: this room gets PNG slides";
        // OriginalName is filled only when the name on the share differs from the library file,
        // through a rename or a conversion. A blank note becomes null, and SentAt is the time this
        // read-me is built.
        return new DeckInfo
        {
            Name = nameOnShare,
            OriginalName = deck.IsRenamed || deck.ConvertedPath != null ? deck.FileName : null,
            Note = string.IsNullOrWhiteSpace(deck.Note) ? null : deck.Note.Trim(),
            Media = media.Length > 0 ? media : null,
            HasEmbeddedVideo = deck.HasEmbeddedVideo,
            SentAsSlideImages = asImages,
            CheckedBy = deck.CheckedBy,
            SentBy = deck.AddedInRoom ? "Added in room" : _s.OperatorName,
            SentAt = DateTime.Now,
            AddedInRoom = deck.AddedInRoom,
        };
    }

    /// <summary>A note that couldn't be written never blocks the deck itself.</summary>
    private static void TryWriteInfo(string folder, DeckInfo info)
    {
        // Every exception is swallowed; a deck whose copy succeeded still counts as sent.
        try { DeckInfo.Write(folder, info); } catch { }
    }

    /// <summary>The read-me is written at send time, so fixing a note on a deck that's already up
    /// needs it written again — on all of the deck's destinations, picked off its SentTargets.</summary>
    public void PushInfo(Deck deck)
    {
        // Set before the attempt, so if any destination isn't done, the pump's third pass picks it
        // up again.
        deck.InfoPending = true;
        // Runs outside the _busy guard, so it can overlap a pump that is running.
        _ = PushInfoAsync(deck);
    }

    private async Task PushInfoAsync(Deck deck)
    {
        var room = _s.Config.Room(deck.RoomId);
        // A deck that has been pulled back, replaced or never sent has nothing to rewrite, so its
        // pending flag is cleared.
        if (room is null || deck.SentName is null || deck.Status != DeckStatus.Sent) { deck.InfoPending = false; return; }
        string[] targets = (deck.SentTargets ?? "primary").Split(',', StringSplitOptions.RemoveEmptyEntries);
        string account = _s.Config.AccountName, password = CredentialStore.LoadPassword();
        bool allDone = true;
        foreach ((string key, string folder) in room.Destinations().Where(d => targets.Contains(d.Role)).Select(d => (d.Role, SharePaths.Local(d.Destination))))
        {
            if (!await IsReachableAsync(folder)) { allDone = false; continue; }
            // Built fresh for each destination, so the read-me's SentAt shows when it was
            // rewritten.
            var info = BuildInfo(deck, deck.SentName, deck.SentAsFolder);
            bool ok = await Task.Run(() =>
            {
                try { Connect(folder, account, password); DeckInfo.Write(folder, info); return true; }
                catch { return false; }
            });
            // An unreachable destination or a failed write leaves the deck pending, and no message
            // is logged either way.
            allDone &= ok;
        }
        deck.InfoPending = !allDone;
    }

    /// <summary>Puts the deck back in the queue with the reason it is waiting.</summary>
    private void SetWaiting(Deck deck, string message)
    {
        // Queued keeps the deck in the pump's first pass, so every tick checks again whether the
        // reason still holds.
        deck.Status = DeckStatus.Queued;
        deck.LastError = message;
        _s.Save(deck);
    }
}
