/*
 * Handles the main window's commands: room sync checks, opening and collecting from room shares,
 * wiping rooms, exporting the activity log as CSV, the PIN-guarded settings dialog, keyboard
 * shortcuts, close confirmation and the first-run tutorial overlay. Most handlers open a modal
 * window and, once it closes, rebuild room filters and refresh the deck view so the main list
 * matches any changes. The shared S object supplies config, rooms, decks, sync and updater. Three
 * fields carry state between calls: _syncing stops overlapping syncs, _closeConfirmed lets a
 * repeated Close go through, and _tutStep tracks the tutorial page across ShowTutorial and its
 * button handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SlideDeckManager.App.Views;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.App;

public partial class MainWindow : Window
{
    // ---- Room decks ----
    /// <summary>Syncs every room and offers to remove files on their machines that weren't sent from here.</summary>
    private async Task SyncAllAsync()
    {
        // F5 starts this without awaiting it, so a second press while a sync runs returns here at
        // once; the finally block clears the flag even when the sync throws.
        if (_syncing) return;
        _syncing = true;
        try
        {
            SetBusy("Checking every room…");
            // Progress<T> posts reports to the context captured when it is created, here the UI
            // thread, so setting BusyText from sync progress is allowed.
            var issues = await S.Sync.SyncAllAsync(new Progress<string>(t => BusyText.Text = t));
            SetBusy(null);
            // Snapshots the extras once, so the same list is counted, shown and passed to
            // RemoveExtrasAsync.
            var extras = S.Sync.Extras.ToList();
            // Each issue goes on its own line, or a success sentence is used when there are none;
            // the re-send note is appended in both cases.
            var msg = (issues.Count == 0 ? "Every sent deck is on its room's machines."
                : string.Join('\n', issues))
                      + "\n\nNotes, used marks and the desktop image have been re-sent to every room.";
            if (extras.Count == 0)
            {
                var clean = issues.Count == 0 ? "Everything is in step" : "Sync check";
                // Pluralises the room count, e.g. 1 room gives "All 1 room checked" and 3 give
                // "All 3 rooms checked".
                var body = issues.Count == 0
                    ? $"All {S.Rooms.Count} room{(S.Rooms.Count == 1 ? "" : "s")} checked. Every sent deck is on its room's machines, and notes, used marks and the desktop image have been re-sent."
                    : msg;
                await Dlg.Info(this, clean, body, issues.Count == 0 ? Dlg.Kind.Success : Dlg.Kind.Info);
                return;
            }
            // Lists at most 15 extras to keep the dialog short, e.g. 18 extras give 15 bullet
            // lines plus "… and 3 more".
            var lines = extras.Take(15).Select(x => "  • " + x.Label).ToList();
            if (extras.Count > 15) lines.Add($"  … and {extras.Count - 15} more");
            var text = msg
                + $"\n\n{extras.Count} file{(extras.Count == 1 ? " is" : "s are")} on room machines but weren't sent by the preview room:\n"
                + string.Join('\n', lines)
                + $"\n\nRemove {(extras.Count == 1 ? "it" : "them")}? Each is moved to that machine's _removed folder, not deleted.";
            // Choosing Keep returns with nothing removed.
            if (!await Dlg.Confirm(this, "Sync check", text, $"Remove {extras.Count}", "Keep",
                    Dlg.Kind.Warning))
                return;

            SetBusy("Removing…");
            // Each returned failure is shown on its own line with a hint about files left open.
            var failed = await S.Sync.RemoveExtrasAsync(extras);
            SetBusy(null);
            if (failed.Count > 0)
                await Dlg.Info(this, "Some weren't removed",
                    string.Join('\n', failed) + "\n\nA file that's open on the room machine can't be moved until it's closed.",
                    Dlg.Kind.Warning);
        }
        catch (Exception ex)
        {
            // Clears the overlay here because the SetBusy(null) calls in the try block may have
            // been skipped; a visible overlay would make Window_KeyDown swallow every key.
            SetBusy(null);
            await Dlg.Info(this, "Sync check failed", ex.Message, Dlg.Kind.Warning);
        }
        finally { _syncing = false; }
    }

    private async void CollectAll_Click(object? sender, RoutedEventArgs e)
    {
        var win = new CollectWindow();
        await win.ShowDialog(this);
    }

    private async void WipeRooms_Click(object? sender, RoutedEventArgs e)
    {
        // With no rooms the wipe window is not opened at all.
        if (S.Rooms.Count == 0) { await Dlg.Info(this, "No rooms", "There are no rooms to wipe.", Dlg.Kind.Info); return; }
        var win = new WipeWindow();
        await win.ShowDialog(this);
        // Rooms and decks are rebuilt on every close of the wipe window, whatever was chosen in
        // it.
        BuildRoomFilters();
        RefreshDeckView();
        OnQueueChanged();
    }

    private void ShowRoomDecks_Click(object? sender, RoutedEventArgs e)
    {
        // The clicked row's Tag carries its RoomVm; a control without one does nothing.
        if ((sender as Control)?.Tag is not RoomVm room) return;
        // If no filter entry matches the room, FirstOrDefault gives null and the filter selection
        // is cleared; tab 0 is the decks tab that Window_KeyDown also treats as the decks view.
        RoomFilter.SelectedItem = _roomFilterItems.FirstOrDefault(f => f.RoomId == room.Id);
        Tabs.SelectedIndex = 0;
    }

    /// <summary>Opens the room's main share in the file browser, connecting to it first.</summary>
    private async void OpenShare_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not RoomVm room) return;
        var dest = room.Config.PrimaryDestination;
        var account = S.Config.AccountName;
        // Connecting runs on a pool thread so the window stays responsive; Ensure returns null on
        // success or a message explaining the failure.
        var problem = await Task.Run(() => ShareConnector.Ensure(dest, account, CredentialStore.LoadPassword()));
        if (problem is not null) { await Dlg.Info(this, "Couldn't open the share", problem, Dlg.Kind.Warning); return; }
        Os.OpenFolder(SharePaths.Local(dest));
    }

    private async void CollectRoom_Click(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is not RoomVm room) return;
        await new CollectWindow(room.Id).ShowDialog(this);
    }

    private async void ExportCsv_Click(object? sender, RoutedEventArgs e)
    {
        // Characters not allowed in file names become spaces, e.g. an event named "Main/Side"
        // suggests "Main Side activity log ….csv".
        var name = string.IsNullOrWhiteSpace(S.Config.EventName) ? "Slide decks" : S.Config.EventName;
        foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(c, ' ');
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export activity log",
            SuggestedFileName = $"{name} activity log {DateTime.Now:yyyy-MM-dd}.csv",
            DefaultExtension = "csv",
            FileTypeChoices = [new FilePickerFileType("CSV file") { Patterns = ["*.csv"] }]
        });
        // A cancelled picker, or a file without a local path, gives null and the export stops
        // silently.
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        // Exports the entries as the log view currently holds them, not the underlying collection.
        var rows = _logView.Cast<LogEntry>().ToList();
        // UTF8Encoding(true) writes a byte order mark, so spreadsheet programs that look for one
        // read non-ASCII text correctly.
        await File.WriteAllTextAsync(path, AppState.ToCsv(rows), new System.Text.UTF8Encoding(true));
        await Dlg.Info(this, "Log exported", $"{rows.Count} entries saved to {path}.", Dlg.Kind.Success);
    }

    private async void Settings_Click(object? sender, RoutedEventArgs e) => await OpenSettings(false);

    /// <summary>
    /// rooms is passed on to SettingsWindow; the Settings button passes false.
    /// </summary>
    private async Task OpenSettings(bool rooms)
    {
        // The validator returns null to accept a PIN or an error text to keep the prompt open; a
        // null result means the prompt was cancelled, so settings stay closed.
        if (S.Config.HasPin
            && await Dlg.Prompt(this, "Settings are locked", "Enter the settings PIN.", "", false, "Unlock", true,
                p => S.Config.CheckPin(p) ? null : "That PIN isn't right.") == null)
            return;

        // The window edits a clone, so cancelling leaves the live config untouched; a null Result
        // means cancel.
        var win = new SettingsWindow(S.Config.Clone(), rooms);
        await win.ShowDialog(this);
        if (win.Result == null) return;
        S.ApplyConfig(win.Result);
        BuildRoomFilters();
        // Decks redraw their display values after the config change, before the view is refreshed.
        foreach (var deck in S.Decks) deck.ChangedDisplay();
        RefreshDeckView();
        // The detail pane is re-filled only when exactly one deck is selected; otherwise it is
        // cleared with null.
        SelectDeck(DeckList.SelectedItems?.Count == 1 ? DeckList.SelectedItem as Deck : null);
        if (win.ReplayTutorial) ShowTutorial(0);
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // While the busy overlay shows, every key is swallowed so no shortcut can start a command
        // mid-operation.
        if (BusyOverlay.IsVisible) { e.Handled = true; return; }

        // The tutorial takes keyboard focus; the return after this block stops shortcuts from
        // firing behind it even for unhandled keys.
        if (TutorialOverlay.IsVisible)
        {
            if (e.Key == Key.Escape) { CloseTutorial(); e.Handled = true; }
            else if (e.Key is Key.Enter or Key.Right) { TutNext_Click(this, new RoutedEventArgs()); e.Handled = true; }
            else if (e.Key == Key.Left) { TutBack_Click(this, new RoutedEventArgs()); e.Handled = true; }
            return;
        }

        var mod = e.KeyModifiers.HasFlag(Shortcut.Mod);
        // When a text box has focus, Escape, F2 and the arrow keys are left to the text box.
        var typing = FocusManager?.GetFocusedElement() is TextBox;
        var onDecks = Tabs.SelectedIndex == 0;
        // With more than one deck selected the check, issue and send shortcuts use their bulk
        // handlers.
        var many = _selected.Count > 1;
        var args = new RoutedEventArgs();

        if (mod && e.Key == Key.O) { AddFiles_Click(this, args); e.Handled = true; }
        else if (mod && e.Key == Key.F)
        {
            Tabs.SelectedIndex = 0;
            SearchBox.Focus();
            SearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.F5 || (Shortcut.IsMac && mod && e.Key == Key.R)) { _ = SyncAllAsync(); e.Handled = true; }
        else if (onDecks && mod && e.Key == Key.K)
        {
            if (many) BulkCheck_Click(this, args); else Check_Click(this, args);
            e.Handled = true;
        }
        else if (onDecks && mod && e.Key == Key.I)
        {
            if (many) BulkIssue_Click(this, args); else Issue_Click(this, args);
            e.Handled = true;
        }
        else if (onDecks && mod && e.Key == Key.Enter)
        {
            if (many) BulkSend_Click(this, args); else Send_Click(this, args);
            e.Handled = true;
        }
        else if (onDecks && !typing && e.Key == Key.Escape && many) { DeckList.UnselectAll(); e.Handled = true; }
        else if (onDecks && mod && e.Key == Key.E) { OpenNative_Click(this, args); e.Handled = true; }
        else if (onDecks && !typing && e.Key == Key.F2) { Rename_Click(this, args); e.Handled = true; }
        else if (onDecks && !typing && !mod && e.Key == Key.Left) { StepSlide(-1); e.Handled = true; }
        else if (onDecks && !typing && !mod && e.Key == Key.Right) { StepSlide(1); e.Handled = true; }
    }

    public void CloseForUpdate()
    {
        // Setting the flag first makes OnClosing skip the waiting-decks prompt.
        _closeConfirmed = true;
        Close();
    }

    public void RefreshUpdateButton()
    {
        var updater = S.Updater;
        UpdateAvailableButton.IsVisible = updater.Available;
        // Last is dereferenced only when Available is true.
        UpdateAvailableButton.Content = updater.Available ? "Update to " + updater.Last!.Latest : "Update available";
    }

    private async void UpdateAvailable_Click(object? sender, RoutedEventArgs e) =>
        await new UpdateWindow(false).ShowDialog(this);

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Runs before the confirmed check, so the note is committed on every close attempt,
        // including a cancelled one.
        CommitNote();   // a half-written note shouldn't be lost just because the window closed
        if (_closeConfirmed) { base.OnClosing(e); return; }

        // Decks still waiting to send go next time the app is open; say so before closing.
        var waiting = S.Decks.Count(d => d.Status is DeckStatus.Sending or DeckStatus.Queued);
        if (waiting > 0)
        {
            // OnClosing cannot await, so the close is cancelled now and the question is posted to
            // the dispatcher; on confirmation the flag is set and Close is called again, which
            // then passes straight through.
            e.Cancel = true;
            Dispatcher.UIThread.Post(async () =>
            {
                if (!await Dlg.Confirm(this, "Decks still waiting to send",
                        $"{waiting} deck{(waiting == 1 ? " is" : "s are")} waiting to send. "
                        + "If you close now, they'll be sent next time the app is opened.",
                        "Close anyway", "Keep open", Dlg.Kind.Warning))
                    return;
                _closeConfirmed = true;
                Close();
            });
            return;
        }
        base.OnClosing(e);
    }

    // ---- First-run tutorial ----
    private static (string Title, string Body)[] Tutorial => new[]
    {
        ("Welcome to Slide Deck Manager",
         "This app runs in the speaker preview room. Bring decks in, check them, and send them "
         + "to the right room's graphics machine over the network.\n\n"
         + "This short guide shows the main steps. You can open it again from Help."),
        ("1. Set up the rooms",
         "Install the Room Client on each room's graphics machine (Windows or Mac) and run its setup. "
         + "It shares a decks folder and names the room."
         + "\n\nThen open Settings → Rooms → Find rooms here and add each one, checking the pairing code matches. "
         + "Set the shared account name and password under Settings → Event, the same as on the Room Clients."),
        ("2. Add decks",
         $"Click Add files ({Shortcut.Label("O")}) or drag files or folders from a USB stick onto "
         + "this window, then pick the room. Files are copied into the library on "
         + $"{Os.ThisComputer}, so the speaker can take their stick straight away."
         + "\n\nPDFs are turned into a 16:9 PowerPoint automatically (one page per slide) and that's what the room receives. "
         + $"Keynote decks are converted to PowerPoint {(Os.KeynoteAvailable ? "here with Keynote." : "by a Mac running the Room Client with Keynote installed.")}"),
        ("3. Check them",
         "Select a deck to see its slides. Automatic checks flag a screen ratio that doesn't match "
         + "the room, missing fonts, linked videos that won't travel with the file, and very large files."
         + $"\n\nOpen the file for a full run-through ({Shortcut.Label("E")}), add a note, then "
         + $"Mark as checked ({Shortcut.Label("K")}) — or Mark issue ({Shortcut.Label("I")})."),
        ("4. Send to the room",
         $"Send to room ({Shortcut.Label("Enter")}) copies the deck to the room machine safely: it only appears "
         + "there once fully copied. If the room machine is off, it waits and sends automatically."
         + "\n\nIf a speaker brings an update, add the new file: it's sent as _v2 and the old copy moves to _old "
         + "on the room machine. Pull back removes a deck from the room into _withdrawn."),
        ("5. Keep an eye on rooms",
         "The Rooms tab shows which room machines are online, their free space, and compares "
         + "what's on each machine with what you sent. The Activity log records everything and "
         + "exports to CSV at the end of the show."),
    };

    private void ShowTutorial(int step)
    {
        var steps = Tutorial;
        // Clamping keeps the index in range, so Back on the first step (-1) stays at step 0.
        _tutStep = Math.Clamp(step, 0, steps.Length - 1);
        var (title, body) = steps[_tutStep];
        TutStep.Text = $"Getting started · {_tutStep + 1} of {steps.Length}";
        TutTitle.Text = title;
        TutBody.Text = body;
        TutBack.IsVisible = _tutStep > 0;
        TutNext.Content = _tutStep == steps.Length - 1 ? "Done" : "Next";
        // The dot row is rebuilt on every step, with the accent brush marking the current one.
        TutDots.Children.Clear();
        for (var i = 0; i < steps.Length; i++)
            TutDots.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = (IBrush?)this.FindResource(i == _tutStep ? "AccentBrush" : "BorderBrush")
            });
        TutorialOverlay.IsVisible = true;
    }

    private void CloseTutorial()
    {
        TutorialOverlay.IsVisible = false;
        // Config is saved only the first time the tutorial is closed; later closes just hide the
        // overlay.
        if (S.Config.TutorialDone) return;
        S.Config.TutorialDone = true;
        S.Config.Save();
    }

    private void TutNext_Click(object? sender, RoutedEventArgs e)
    {
        // On the last step Next acts as Done and closes the tutorial.
        if (_tutStep >= Tutorial.Length - 1) { CloseTutorial(); return; }
        ShowTutorial(_tutStep + 1);
    }

    private void TutBack_Click(object? sender, RoutedEventArgs e) => ShowTutorial(_tutStep - 1);

    private void TutSkip_Click(object? sender, RoutedEventArgs e) => CloseTutorial();

    /// <summary>
    /// Help always restarts the tutorial from the first step.
    /// </summary>
    private void Help_Click(object? sender, RoutedEventArgs e) => ShowTutorial(0);
}
