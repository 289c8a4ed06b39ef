/*
 * Copies the decks folder of each ticked room machine into a local destination, one subfolder per
 * machine, and writes a CSV report comparing every collected item with what the app recorded as
 * sent. The constructor builds the room list and a default destination. Start_Click turns the
 * ticked rooms into main and/or backup jobs and runs them one after another, updating each room's
 * result text and a shared progress bar. A non-null _cts marks a run in progress, so Close_Click
 * and OnClosing cancel it rather than closing. Compare and Csv build each report row.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Sdm.Shared;
using SlideDeckManager.Models;
using SlideDeckManager.Platform;
using SlideDeckManager.Services;

namespace SlideDeckManager.App.Views;

public partial class CollectWindow : Window
{
    private static AppState S => App.State!;
    /// <summary>
    /// Rows bound to RoomList; every button handler and the run loop read and write the same
    /// CollectRoom objects.
    /// </summary>
    private readonly List<CollectRoom> _rooms;
    /// <summary>
    /// Non-null only between the start and end of a run; the close logic depends on this.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _lastFolder;
    /// <summary>
    /// Set after the user confirms stopping in the close dialog, so the second Close call goes
    /// through.
    /// </summary>
    private bool _stopConfirmed;

    public CollectWindow() : this(null) { }

    public CollectWindow(string? onlyRoomId)
    {
        // Assigned before the early return below, so the list is empty rather than null when there
        // is no app state.
        _rooms = new List<CollectRoom>();
        InitializeComponent();
        IntroText.Text = "Copies everything in each room's decks folder, exactly as it is on the room " +
                         "machine now (including any changes made there), into a folder per room on " +
                         $"{IPlatform.Current.ThisComputer}. A report lists which decks were changed on the room " +
                         "machine since they were sent.";

        if (App.State is null) return;
        // Lists enabled rooms plus the requested room even if it is disabled; with an id only that
        // room is ticked, otherwise every listed room is.
        _rooms = S.Rooms.Where(r => r.Config.Enabled || r.Id == onlyRoomId)
            .Select(r => new CollectRoom { Vm = r, Selected = onlyRoomId is null || r.Id == onlyRoomId })
            .ToList();
        RoomList.ItemsSource = _rooms;

        // The default folder name is the safe event name, or "Show", plus the time to the minute,
        // so runs in different minutes get different folders.
        var folder = string.IsNullOrWhiteSpace(S.Config.EventName) ? "Show" : ShareFiles.SafeFolderName(S.Config.EventName);
        DestBox.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Slide Deck Manager Collected",
            $"{folder} {DateTime.Now:yyyy-MM-dd HHmm}");

        if (_rooms.Count == 0)
        {
            StartButton.IsEnabled = false;
            ProgressPanel.IsVisible = true;
            ProgressText.Text = "No rooms are set up.";
        }
    }

    private void All_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var r in _rooms) r.Selected = true;
    }

    private void None_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var r in _rooms) r.Selected = false;
    }

    private async void Browse_Click(object? sender, RoutedEventArgs e)
    {
        var current = DestBox.Text?.Trim() ?? "";
        // The picker starts at the parent of the current path when it exists, and the last path
        // segment is kept under whatever folder is picked.
        var start = Directory.Exists(Path.GetDirectoryName(current))
            ? await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(current)!)
            : null;
        var picked = (await StorageProvider.OpenFolderPickerAsync(new() { Title = "Choose where to save the collected decks", SuggestedStartLocation = start })).FirstOrDefault();
        var folder = picked?.TryGetLocalPath();
        if (folder is not null) DestBox.Text = Path.Combine(folder, Path.GetFileName(current));
    }

    private void Open_Click(object? sender, RoutedEventArgs e)
    {
        if (_lastFolder is not null && Directory.Exists(_lastFolder))
            IPlatform.Current.OpenFolder(_lastFolder);
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        // During a run the button reads "Stop" and only cancels; the run loop then finishes,
        // writes the report and resets the window.
        if (_cts is not null) { _cts.Cancel(); return; }
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // OnClosing cannot await, so the close is cancelled, the question is posted to the UI
        // thread, and a confirmed stop cancels the token and calls Close again.
        if (_cts is not null && !_stopConfirmed)
        {
            e.Cancel = true;
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                if (!await Dlg.Confirm(this, "Stop collecting?",
                        "Decks are still being copied. Stop now? Anything already copied is kept.",
                        "Stop", "Keep going", Dlg.Kind.Warning)) return;
                _stopConfirmed = true;
                _cts?.Cancel();
                Close();
            });
            return;
        }
        base.OnClosing(e);
    }

    private async void Start_Click(object? sender, RoutedEventArgs e)
    {
        var rooms = _rooms.Where(r => r.Selected).ToList();
        if (rooms.Count == 0)
        {
            await Dlg.Info(this, "Choose a room", "Tick at least one room to collect from.", Dlg.Kind.Warning);
            return;
        }

        var dest = DestBox.Text?.Trim() ?? "";
        if (!Path.IsPathFullyQualified(dest))
        {
            await Dlg.Info(this, "Choose a folder", "Enter a full folder path to save to.", Dlg.Kind.Warning);
            return;
        }
        // CreateDirectory also succeeds when the folder already exists.
        try { Directory.CreateDirectory(dest); }
        catch (Exception ex) { await Dlg.Info(this, "Couldn't create the folder", ex.Message, Dlg.Kind.Danger); return; }

        var archive = ArchiveBox.IsChecked == true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        SetRunning(true);
        _lastFolder = dest;
        // Clears results on every listed room, ticked or not, so stale text from a previous run
        // goes away.
        foreach (var r in _rooms)
        {
            r.Result = "";
            r.ResultBrush = UiBrushes.Get("MutedBrush");
        }

        var report = new StringBuilder("Room,Deck,Type,Size (bytes),Modified on room machine,Status,Sent as,Sent at\r\n");
        var account = S.Config.AccountName;
        var password = CredentialStore.LoadPassword();
        // Case-insensitive, so room subfolders differing only by case can't land in the same
        // folder.
        var usedLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int done = 0, failed = 0;
        long totalBytes = 0;
        // Index 0 collects main machines only, 1 backup machines only, and any other value both.
        int which = SourceBox.SelectedIndex;

        var jobs = new List<(CollectRoom room, string source, bool isBackup)>();
        foreach (var r in rooms)
        {
            if (which != 1) jobs.Add((r, r.Vm.Config.PrimaryDestination, false));
            if (which != 0 && r.Vm.Config.BackupDestination is { } backup)
                jobs.Add((r, backup, true));
            else if (which == 1)
            {
                r.Result = "Skipped: this room has no backup machine.";
                r.ResultBrush = UiBrushes.Get("MutedBrush");
            }
        }

        var results = new Dictionary<CollectRoom, List<string>>();
        // Jobs run one at a time, and a cancellation stops the loop before the next job starts.
        for (int ri = 0; ri < jobs.Count && !ct.IsCancellationRequested; ri++)
        {
            var (room, source, isBackup) = jobs[ri];
            var rc = room.Vm.Config;
            var kind = isBackup ? "backup machine" : rc.HasBackup ? "main machine" : "machine";
            var label = isBackup ? $"{rc.Name} (backup)" : rc.Name;

            var baseName = ShareFiles.SafeFolderName(label);
            var roomFolder = baseName;
            int n = 2;
            // Two machines both labelled Hall A get the folders Hall A and Hall A (2).
            while (!usedLabels.Add(roomFolder)) { roomFolder = $"{baseName} ({n})"; n++; }
            var target = Path.Combine(dest, roomFolder);

            void AddResult(string text, string brush)
            {
                if (!results.TryGetValue(room, out var list)) results[room] = list = new List<string>();
                // Lines accumulate per room and get a Main: or Backup: prefix only when that room
                // has two jobs.
                list.Add(jobs.Count(j => j.room == room) > 1 ? (isBackup ? "Backup" : "Main") + ": " + text : text);
                room.Result = string.Join("\n", list);
                room.ResultBrush = UiBrushes.Get(brush);
            }

            room.Result = "Connecting…";
            ProgressText.Text = $"{label}: connecting…";
            // An unreachable machine counts as failed and gets no folder or report rows.
            if (!await SendService.IsReachableAsync(source))
            {
                AddResult($"✕ Not collected: the {kind} isn't reachable.", "DangerBrush");
                S.Log("Collect failed", rc.Name, "", $"The {kind} isn't reachable.");
                failed++;
                continue;
            }

            // The for variable is shared by all iterations, so the callback captures this copy
            // instead.
            int roomIndex = ri;
            var progress = new Progress<ShareFiles.CollectProgress>(p =>
            {
                // Overall percent: with 5 jobs and job index 2 half copied, (2 + 0.5) / 5 × 100 =
                // 50. An empty total counts as fully done.
                double within = p.BytesTotal == 0 ? 1 : (double)p.BytesDone / p.BytesTotal;
                double percent = (roomIndex + within) / jobs.Count * 100;
                ProgressBar.Value = percent;
                ProgressPercent.Text = $"{percent:0}%";
                ProgressText.Text = $"{label}: {p.FilesDone} of {p.FilesTotal} files · {Protocol.FormatBytes(p.BytesDone)} of {Protocol.FormatBytes(p.BytesTotal)}"
                                    + (p.File.Length > 0 ? " · " + p.File : "");
                room.Result = $"Copying… {p.FilesDone} of {p.FilesTotal} files";
            });

            try
            {
                var collected = await Task.Run(() =>
                {
                    // Ensure returns an error message or null; a message becomes an IOException so
                    // the general catch below reports it.
                    var u = ShareConnector.Ensure(source, account, password);
                    if (u is not null) throw new IOException(u);
                    return ShareFiles.CollectFolder(SharePaths.Local(source), target, archive, progress, ct);
                }, ct);
                int changed = 0, notSent = 0;
                long bytes = collected.Sum(x => x.Size);
                totalBytes += bytes;

                foreach (var c in collected)
                {
                    var (status, deck) = Compare(rc.Id, c);
                    // The counts come from the status prefixes that Compare returns.
                    if (status.StartsWith("Changed")) changed++;
                    if (status.StartsWith("Not sent")) notSent++;

                    // One quoted row per collected item: label, path, type, size, local modified
                    // time, status, sent name and sent time.
                    report.Append(Csv(label)).Append(',')
                        .Append(Csv(c.RelativePath.TrimEnd('\\', '/'))).Append(',')
                        .Append(Csv(c.IsFolderDeck ? $"PNG slides ({c.FileCount})" : Path.GetExtension(c.RelativePath).TrimStart('.').ToUpperInvariant())).Append(',')
                        .Append(c.Size).Append(',')
                        .Append(Csv(c.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))).Append(',')
                        .Append(Csv(status)).Append(',')
                        .Append(Csv(deck?.SendName ?? "")).Append(',')
                        .Append(Csv(deck?.SentAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? ""))
                        .Append("\r\n");
                }

                var summary = $"Collected {collected.Count} deck{(collected.Count == 1 ? "" : "s")} ({Protocol.FormatBytes(bytes)})";
                if (changed > 0) summary += $" · {changed} changed on the {kind}";
                if (notSent > 0) summary += $" · {notSent} not sent from here";
                // Any changed deck turns the room's result to the warning colour.
                AddResult("✓ " + summary, changed > 0 ? "WarningBrush" : "SuccessBrush");
                S.Log("Collected", rc.Name, "", $"{summary} from the {kind} → {target}");
                done++;
            }
            catch (OperationCanceledException)
            {
                // Jobs after this one are left without a result line.
                AddResult("✕ Stopped. Files copied so far are kept.", "DangerBrush");
                break;
            }
            catch (Exception ex)
            {
                // Drops the connector's state for this source before the error is shown.
                ShareConnector.Forget(source);
                AddResult($"✕ Not collected: {ex.Message}", "DangerBrush");
                S.Log("Collect failed", rc.Name, "", $"{kind}: {ex.Message}");
                failed++;
            }
        }

        // The report, even if you stopped early.
        string? reportError = null;
        // Written even after a stop, so it holds rows from the jobs that finished; true makes the
        // encoder write a UTF-8 byte order mark.
        try { File.WriteAllText(Path.Combine(dest, "Collected decks report.csv"), report.ToString(), new UTF8Encoding(true)); }
        catch (Exception ex) { reportError = ex.Message; }

        // Read before the source is disposed and cleared.
        var stoppedEarly = ct.IsCancellationRequested;
        _cts.Dispose();
        _cts = null;
        SetRunning(false);
        // After a stop the bar stays where it stopped.
        if (!stoppedEarly) ProgressBar.Value = 100;
        ProgressPercent.Text = "";
        ProgressText.Text = stoppedEarly
            ? "Stopped."
            : $"Done: {done} machine{(done == 1 ? "" : "s")} collected ({Protocol.FormatBytes(totalBytes)})"
              + (failed > 0 ? $", {failed} not collected" : "")
              + (reportError is null ? ". The report is in the folder." : ". The report couldn't be written: " + reportError);
        OpenButton.IsEnabled = Directory.Exists(dest);
    }

    /// <summary>How a collected file or folder compares with what was sent.</summary>
    private static (string Status, Deck? Deck) Compare(string roomId, ShareFiles.CollectedItem item)
    {
        // Trailing separators are trimmed so folder decks match SentName.
        var relative = item.RelativePath.TrimEnd('\\', '/');
        // The first deck that was sent to this room under the same name (ignoring case) and as the
        // same kind, file or folder.
        var deck = S.Decks.FirstOrDefault(d => d.RoomId == roomId
                                               && d.Status == DeckStatus.Sent
                                               && d.SentName is not null
                                               && string.Equals(d.SentName, relative, StringComparison.OrdinalIgnoreCase)
                                               && d.SentAsFolder == item.IsFolderDeck);
        if (deck is null)
        {
            if (relative.Equals("_old", StringComparison.OrdinalIgnoreCase)) return ("Older versions (_old)", null);
            if (relative.Equals("_withdrawn", StringComparison.OrdinalIgnoreCase)) return ("Pulled-back decks (_withdrawn)", null);
            return ("Not sent from the preview room", null);
        }

        bool changed;
        // Folder decks are judged only by time, with two minutes of grace after SentAt. A missing
        // SentAt becomes DateTime.MinValue, so any modification time counts as changed.
        if (item.IsFolderDeck)
            changed = item.ModifiedUtc > (deck.SentAt ?? DateTime.MinValue).ToUniversalTime().AddMinutes(2);
        else
            changed = item.Size != deck.SizeOnRoomPc
                      || item.ModifiedUtc > (deck.SentAt?.ToUniversalTime().AddMinutes(2) ?? DateTime.MaxValue);
        return (changed ? "Changed on room machine" : "As sent", deck);
    }

    /// <summary>
    /// Every field is quoted, with inner quotes doubled: a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    private void SetRunning(bool running)
    {
        ProgressPanel.IsVisible = true;
        StartButton.IsEnabled = !running;
        RoomList.IsEnabled = SourceBox.IsEnabled = ArchiveBox.IsEnabled = DestBox.IsEnabled = BrowseButton.IsEnabled = !running;
        CloseButton.Content = running ? "Stop" : "Close";
        // At the end of a run Start_Click overrides this and enables Open only if the destination
        // exists.
        OpenButton.IsEnabled = !running && _lastFolder is not null;
    }
}
