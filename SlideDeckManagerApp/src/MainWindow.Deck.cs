/*
 * Runs the main window's details panel, slide preview, per-deck actions and deck import.
 * SelectDeck is the entry point: it saves any pending note on the previous deck, moves the
 * PropertyChanged subscription to the new deck, then refills the room box, action buttons, history
 * and preview, and later deck changes re-run UpdateActions so the buttons follow the deck's
 * status. The preview lists PreviewService's image files as a thumbnail strip plus one large
 * bitmap, disposing the old bitmap whenever it is replaced. Most action handlers re-check that
 * their button is shown before acting. Import expands folders, makes sure a room exists, asks for
 * the room, can drop same-size duplicates, and copies the files behind the busy overlay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Layout;
using SlideDeckManager.App.Views;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.App;

public partial class MainWindow : Window
{
    // ---------------- details panel ----------------

    /// <summary>Saves the note shown in the open details panel, if it has changes.</summary>
    private void CommitNote()
    {
        // With no deck open there is nowhere to save the note, so the box text is ignored.
        if (_current is null) return;
        var note = NoteBox.Text ?? "";
        // The untrimmed box text is compared, so a change in spacing alone still saves; stored
        // "ok" and box "ok " differ, and "ok" is passed to S.SaveNote.
        if (note != _current.Note) S.SaveNote(_current, note.Trim());
    }

    /// <summary>Switches the details panel to one deck, or to none.</summary>
    private void SelectDeck(Deck? deck)
    {
        if (_current is not null)
        {
            // Unsubscribe first so the deck being left no longer drives this panel's buttons or
            // note box.
            _current.PropertyChanged -= Current_PropertyChanged;
        }
        // This must run before _current changes, or the typed note would be saved against the
        // newly selected deck.
        CommitNote();

        _current = deck;
        DetailsPanel.DataContext = deck;
        DetailsPanel.IsVisible = deck is not null;
        // With two or more decks selected, the "no selection" text stays hidden even though no
        // single deck is shown.
        NoSelectionText.IsVisible = deck is null && _selected.Count < 2;

        if (deck is null)
        {
            // With a multi-selection the current preview is left in place, and only a true empty
            // selection clears it.
            if (_selected.Count < 2) ShowPreview(null);
            return;
        }

        // Subscribed only after the null check, so every deck that is subscribed here gets
        // unsubscribed on the next call.
        deck.PropertyChanged += Current_PropertyChanged;
        NoteBox.Text = deck.Note;
        DeckRoomItems();
        UpdateActions();
        LoadHistory();
        ShowPreview(deck);
    }

    private void Current_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these properties change which buttons show or what they say, so other property
        // changes skip the refresh.
        if (e.PropertyName is "Status" or "RoomId" or "AllWarnings" or "PreviewState") UpdateActions();
        // The box is not overwritten while it has focus, so text being typed isn't replaced by the
        // stored note.
        if (e.PropertyName == "Note" && !NoteBox.IsFocused)
        {
            NoteBox.Text = _current?.Note ?? "";
        }
    }

    private void DeckRoomItems()
    {
        // While _settingRoom is true, DeckRoom_SelectionChanged returns at once, so refilling the
        // list never starts a move.
        _settingRoom = true;
        DeckRoom.ItemsSource = S.Config.Rooms.ToList();
        // If the deck's RoomId matches no configured room, nothing is selected.
        DeckRoom.SelectedItem = _current is null ? null : S.Config.Rooms.FirstOrDefault(r => r.Id == _current.RoomId);
        _settingRoom = false;
    }

    private void UpdateActions()
    {
        var deck = _current;
        if (deck is null) return;
        var s = deck.Status;
        var used = deck.IsUsed;
        var roomName = deck.RoomName;

        // Check shows only for an unused deck that isn't Replaced and has either never been
        // checked or is marked Issue.
        CheckButton.IsVisible = !used && s != DeckStatus.Replaced && (deck.CheckedAt is null || s == DeckStatus.Issue);
        SendButton.IsVisible = s is DeckStatus.New or DeckStatus.Checked or DeckStatus.Issue or DeckStatus.Sent or DeckStatus.Replaced;
        // For a Sent deck the label reads "Resend to <room>", for a Replaced one it warns that
        // this is the older version, and any other status reads "Send to <room>".
        SendButton.Content = s == DeckStatus.Sent ? Shortcut.With($"Resend to {roomName}", "Enter")
                          : s == DeckStatus.Replaced ? $"Send this older version to {roomName}"
                          : Shortcut.With($"Send to {roomName}", "Enter");
        // Send is styled as the main action except when the deck is already Sent.
        SendButton.Classes.Set("primary", s != DeckStatus.Sent);
        CancelSendButton.IsVisible = s == DeckStatus.Queued;
        PullBackButton.IsVisible = s == DeckStatus.Sent;
        IssueButton.IsVisible = !used && s != DeckStatus.Replaced;

        // Remove is offered only before a deck is sent or after it was Replaced, never while
        // Queued or Sent.
        RemoveButton.IsVisible = s is DeckStatus.New or DeckStatus.Checked or DeckStatus.Issue or DeckStatus.Replaced;
        DeckRoom.IsEnabled = !used && s != DeckStatus.Replaced;
        RenameButton.IsVisible = !used && s != DeckStatus.Replaced;

        var room = S.Config.Room(deck.RoomId);
        // A null answer from S.UsesSlideImages counts as false, so the note appears only for pptx,
        // pdf or keynote decks headed to a room that answers true.
        var convert = room is not null && deck.Kind is "pptx" or "pdf" or "keynote" && (S.UsesSlideImages(room) ?? false);
        RoomModeText.IsVisible = convert;
        RoomModeText.Text = convert
            ? $"{room!.Name} has no PowerPoint, so this deck is sent as a folder of numbered 1920×1080 PNG slides. "
              + "Animations, transitions, video and sound don't carry over."
            : "";

        var warn = deck.WarningCount > 0;
        // While a preview is Pending or Working, the "no warnings" text stays hidden even when the
        // count is zero.
        var previewing = deck.PreviewState is "Pending" or "Working";

        WarningsCard.IsVisible = warn;
        NoWarningsText.IsVisible = !warn && !previewing;

        // "Open in ...": the app the deck opens in on this computer. Keynote only
        // where it is installed.
        OpenButton.Content = Shortcut.With(
            (deck.Kind == "pptx" || deck.ConvertedPath is not null) ? "Open in PowerPoint"
            : deck.Kind == "keynote" && Os.KeynoteAvailable ? "Open in Keynote"
            : "Open file", "E");
    }

    /// <summary>Shows the log entries of the current deck, up to 30 of them.</summary>
    private void LoadHistory()
    {
        // Takes the first 30 matching entries in the order S.LogEntries yields them.
        DeckHistory.ItemsSource = _current is null ? null
            : S.LogEntries.Where(l => l.DeckId == _current.Id)
              .Take(30).ToList();
    }

    // ---------------- preview ----------------

    private void ShowPreview(Deck? deck)
    {
        // Slide numbers start at 1, so the first preview file becomes Number 1.
        _slides = deck is null ? new List<SlideThumb>()
            : PreviewService.PreviewFiles(S.Config.LibraryFolder, deck)
                .Select((p, i) => new SlideThumb { Path = p, Number = i + 1 }).ToList();
        ThumbStrip.ItemsSource = _slides;
        var hasSlides = _slides.Count > 0;
        // The strip and the prev/next arrows show only with two or more slides; a single image has
        // nothing to step through.
        ThumbStrip.IsVisible = _slides.Count > 1;
        (BigImage.Source as IDisposable)?.Dispose();
        BigImage.Source = null;
        PrevSlide.IsVisible = NextSlide.IsVisible = _slides.Count > 1;
        SlideLabelBorder.IsVisible = hasSlides;
        PreviewMessage.IsVisible = !hasSlides;
        PreviewBusy.IsVisible = false;
        PreviewOpenButton.IsVisible = false;
        PreviewErrorButtons.IsVisible = false;

        if (deck is null)
        {
            PreviewMessageText.Text = "Select a deck to preview it.";
            return;
        }
        if (hasSlides)
        {
            // The first slide is selected in the strip and shown directly.
            ThumbStrip.SelectedIndex = 0;
            ShowSlide(0);
            return;
        }
        if (deck.PreviewState is "Pending" or "Working")
        {
            var app = Os.PresentationApp;
            // Only the first word of the presentation app's name is used, so a name "Alpha Beta"
            // shows as "in Alpha".
            PreviewMessageText.Text = deck.Kind == "pptx"
                ? "Making slide previews" + (app is not null ? " in " + app.Split(' ')[0] : "") + "…"
                : "Making previews…";
            PreviewBusy.IsVisible = true;
            return;
        }
        // A Ready state with no files gets a generic message, and any other state string is shown
        // as is, as the error text.
        PreviewMessageText.Text = deck.PreviewState == "Ready" ? "No preview available." : deck.PreviewState;
        PreviewOpenButton.IsVisible = true;
        PreviewErrorButtons.IsVisible = deck.PreviewState != "Ready";
        // The log button appears only if a preview.log exists in this deck's preview folder.
        PreviewLogButton.IsVisible = File.Exists(PreviewLog(deck));
    }

    private static string PreviewLog(Deck d) =>
        Path.Combine(PreviewService.PreviewFolder(S.Config.LibraryFolder, d.Id), "preview.log");

    private async void CopyPreviewError_Click(object? sender, RoutedEventArgs e)
    {
        // Falls back to _lastPreviewed when no deck is open in the panel.
        var deck = _current ?? _lastPreviewed;
        if (deck is null || Clipboard is null) return;
        var text = deck.FileName + ": " + deck.PreviewState;
        // The log's full text is appended after a blank line, below the "name: state" line.
        if (File.Exists(PreviewLog(deck))) text += "\n\n" + await File.ReadAllTextAsync(PreviewLog(deck));
        await Clipboard.SetTextAsync(text);
    }

    private void ShowPreviewLog_Click(object? sender, RoutedEventArgs e)
    {
        var deck = _current ?? _lastPreviewed;
        if (deck is not null && File.Exists(PreviewLog(deck))) Os.OpenFile(PreviewLog(deck));
    }

    private void ShowSlide(int index)
    {
        // Out-of-range indexes are ignored, including any index when the list is empty.
        if (index < 0 || index >= _slides.Count) return;
        var bitmap = ImageLoader.Load(_slides[index].Path, 1920);
        (BigImage.Source as IDisposable)?.Dispose();
        BigImage.Source = bitmap;
        var deck = _current ?? _lastPreviewed;
        // Image and video decks show a fixed label instead of "Slide n of m".
        SlideLabel.Text = deck?.Kind is "image" or "video"
            ? (deck.Kind == "video" ? "Still frame" : "Image")
            : $"Slide {index + 1} of {_slides.Count}";
        // When loading fails, the message shows ImageLoader.LastError and the file path in place
        // of the slide.
        if (bitmap is null)
        {
            PreviewMessage.IsVisible = true;
            PreviewBusy.IsVisible = false;
            PreviewOpenButton.IsVisible = true;
            PreviewMessageText.Text = "Couldn't show this preview image: " + ImageLoader.LastError + "\n" + _slides[index].Path;
        }
        else PreviewMessage.IsVisible = false;
        // The arrows are disabled at either end, so the first slide cannot step back.
        PrevSlide.IsEnabled = index > 0;
        NextSlide.IsEnabled = index < _slides.Count - 1;
    }

    private void ThumbStrip_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the strip is cleared, and there is nothing to show then.
        if (ThumbStrip.SelectedIndex < 0) return;
        ShowSlide(ThumbStrip.SelectedIndex);
        ThumbStrip.ScrollIntoView(ThumbStrip.SelectedIndex);
    }

    private void StepSlide(int delta)
    {
        if (_slides.Count == 0) return;
        // Clamping keeps the index in range: at slide 0 a step of -1 stays at 0.
        ThumbStrip.SelectedIndex = Math.Clamp(ThumbStrip.SelectedIndex + delta, 0, _slides.Count - 1);
    }

    private void PrevSlide_Click(object? sender, RoutedEventArgs e) => StepSlide(-1);
    private void NextSlide_Click(object? sender, RoutedEventArgs e) => StepSlide(1);

    // ---------------- clicks ----------------

    private void NoteBox_LostFocus(object? sender, RoutedEventArgs e) => CommitNote();

    private void CancelSend_Click(object? sender, RoutedEventArgs e) { if (_current is not null) S.CancelQueued(_current); }

    private void Check_Click(object? sender, RoutedEventArgs e)
    {
        // Checking IsVisible means the action runs only while its button is offered for the deck's
        // status.
        if (_current is null || !CheckButton.IsVisible) return;
        CommitNote();
        S.MarkChecked(_current);
        // Refreshed directly so the Check button can hide right away.
        UpdateActions();
    }

    private async void Issue_Click(object? sender, RoutedEventArgs e)
    {
        if (_current is null || !IssueButton.IsVisible) return;
        CommitNote();
        var deck = _current;
        var note = await Dlg.Prompt(this, "Mark as issue",
            "What's wrong with " + deck.FileName + "? This note is saved with the deck and in the log.",
            deck.Note, multiline: true, ok: "Mark issue");
        // A null result from the prompt means it was cancelled, and nothing changes.
        if (note is null) return;
        S.MarkIssue(deck, note);
        // Selection can change during the await, so the box is updated only if the same deck is
        // still open.
        if (deck == _current) NoteBox.Text = note;
    }

    private async void Send_Click(object? sender, RoutedEventArgs e)
    {
        var deck = _current;
        if (deck is null || !SendButton.IsVisible) return;
        CommitNote();
        var room = S.Config.Room(deck.RoomId);
        // Room and enabled checks come before any status prompt; a New or Checked deck that has
        // CheckedAt set is queued with no confirmation.
        if (room is null) { await Dlg.Info(this, "Choose a room", "Pick the room this deck goes to first.", Dlg.Kind.Warning); return; }
        if (!room.Enabled) { await Dlg.Info(this, "Room switched off", room.Name + " is switched off in Settings.", Dlg.Kind.Warning); return; }
        if (deck.Status == DeckStatus.Replaced)
        { if (!await Dlg.Confirm(this, "Send an older version?", $"A newer version of this deck has already been sent to {room.Name}. Sending this one makes it the current version again (with a new _v number) and moves the newer copy to _old.", "Send older version", "Cancel", Dlg.Kind.Warning)) return; }
        else if (deck.Status == DeckStatus.Sent)
        { if (!await Dlg.Confirm(this, "Resend to " + room.Name + "?", "The copy on the room machine (" + deck.SentName + ") is replaced in place with the library copy.", "Resend", "Cancel", Dlg.Kind.Info)) return; }
        else if (deck.Status == DeckStatus.Issue)
        { if (!await Dlg.Confirm(this, "This deck is marked as an issue", (deck.Note ?? "") + "\n\nSend it to " + room.Name + " anyway?", "Send anyway", "Cancel", Dlg.Kind.Warning)) return; }
        else if (deck.CheckedAt is null)
        { if (!await Dlg.Confirm(this, "This deck hasn't been checked", $"Send {deck.FileName} to {room.Name} without marking it as checked?", "Send anyway", "Cancel", Dlg.Kind.Warning)) return; }

        S.QueueSend(deck);
    }

    private async void Rename_Click(object? sender, RoutedEventArgs e)
    {
        var deck = _current;
        if (deck is null || !RenameButton.IsVisible) return;
        CommitNote();
        var msg = $"The name used on the room machine. The extension ({deck.SendExtension}) stays the same."
                  + (deck.IsRenamed ? "\nSpeaker's original file: " + deck.FileName : "")
                  + (deck.Status == DeckStatus.Sent ? $"\n\nIt's already on {deck.RoomName}'s machine as {deck.SentName}: that copy will be pulled back and the deck sent again under the new name." : "");
        // AppState.ValidateDeckName is handed to the prompt as its validator.
        var newName = await Dlg.Prompt(this, "Rename deck", msg, deck.SendStem, multiline: true, ok: "Rename", validate: AppState.ValidateDeckName);
        if (newName is null) return;
        // A deck that's sent changes on the room machine first: it's pulled back from
        // the room slot and sent again under the new name, with a busy window.
        if (deck.Status == DeckStatus.Sent) SetBusy("Renaming " + deck.SendName + "…");
        var problem = await S.RenameAsync(deck, newName);
        // Called even when no overlay was set, so a rename of an unsent deck just hides an already
        // hidden overlay.
        SetBusy(null);
        if (problem is not null) await Dlg.Info(this, "Couldn't rename", problem, Dlg.Kind.Warning);
        UpdateActions();
    }

    private async void OpenNative_Click(object? sender, RoutedEventArgs e)
    {
        var deck = _current ?? _lastPreviewed;
        if (deck is null) return;
        // Any exception from opening is shown as a warning rather than left unhandled in this
        // async void handler.
        try { S.OpenNative(deck); }
        catch (Exception ex) { await Dlg.Info(this, "Couldn't open the file", ex.Message, Dlg.Kind.Warning); }
    }

    private void ShowInFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (_current is not null) S.ShowInFolder(_current);
    }

    private void RedoPreview_Click(object? sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        S.RegeneratePreview(_current);
        // The preview is redrawn right after regeneration is requested so the panel shows the new
        // state.
        ShowPreview(_current);
    }

    private async void Remove_Click(object? sender, RoutedEventArgs e)
    {
        var d = _current;
        if (d is null || !RemoveButton.IsVisible) return;
        if (!await Dlg.Confirm(this, "Remove from the list?",
                d.FileName + " and its library copy will be removed from " + Os.ThisComputer + ". Nothing on the room machines is touched.",
                "Remove", "Cancel", Dlg.Kind.Danger)) return;
        // Deselecting first saves the note and unsubscribes while the deck is still the current
        // one.
        SelectDeck(null);
        S.Remove(d);
    }

    // ---------------- move to a room / pull back ----------------

    private async void DeckRoom_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes made by DeckRoomItems, non-room items and picking the deck's own room are all
        // ignored.
        if (_settingRoom || _current is null || DeckRoom.SelectedItem is not RoomConfig room || room.Id == _current.RoomId) return;
        var d = _current;
        if (d.Status == DeckStatus.Sent)
        {
            // On cancel, DeckRoomItems puts the box back on the deck's actual room.
            if (!await Dlg.Confirm(this, "Move to " + room.Name + "?", $"{d.FileName} is on {d.RoomName}'s machine. It will be pulled back from there and sent to {room.Name}.", "Move", "Cancel", Dlg.Kind.Warning)) { DeckRoomItems(); return; }
        }
        SetBusy($"Moving {d.FileName} to {room.Name}…");
        var problem = await S.MoveToRoomAsync(d, room.Id);
        SetBusy(null);
        if (problem is not null) await Dlg.Info(this, "Couldn't move the deck", problem, Dlg.Kind.Danger);
        // Runs even after a failed move so the box matches the deck's real RoomId.
        DeckRoomItems();
        RefreshDeckView();
        UpdateActions();
    }

    private async void PullBack_Click(object? sender, RoutedEventArgs e)
    {
        var d = _current;
        // This checks the status, not button visibility, before pulling back.
        if (d is null || d.Status != DeckStatus.Sent) return;
        if (!await Dlg.Confirm(this, "Pull back from " + d.RoomName + "?", d.SentName + " will be moved off the room machine into its _withdrawn folder (not deleted). If it's open on the room machine, this will fail until it's closed.", "Pull back", "Cancel", Dlg.Kind.Danger)) return;
        SetBusy("Pulling back " + d.FileName + "…");
        var problem = await S.PullBackAsync(d);
        SetBusy(null);
        if (problem is not null) await Dlg.Info(this, "Couldn't pull back", problem, Dlg.Kind.Danger);
        UpdateActions();
    }

    // ---------------- adding decks ----------------

    private async void AddFiles_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add decks",
            AllowMultiple = true,
            FileTypeFilter = new[] { DeckTypes, FilePickerFileTypes.All },
        });
        // Picked items with no local path are dropped.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0) await ImportAsync(paths);
    }

    private void Window_DragOver(object? sender, DragEventArgs e)
    {
        // Drops are refused while the tutorial or busy overlay is showing.
        var hasFiles = e.Data.Contains(DataFormats.Files) && !TutorialOverlay.IsVisible && !BusyOverlay.IsVisible;
        e.DragEffects = hasFiles ? DragDropEffects.Copy : DragDropEffects.None;
        DropHint.IsVisible = hasFiles;
        e.Handled = true;
    }

    private void Window_Drop(object? sender, DragEventArgs e)
    {
        DropHint.IsVisible = false;
        var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths is not null && paths.Count > 0)
            Dispatcher.UIThread.Post(() => ImportAsync(paths));
    }

    /// <summary>Expands dropped folders into their deck files and .key packages, skipping the files inside a .key package.</summary>
    private static IEnumerable<string> ExpandPaths(IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            // A folder ending in .key is a Keynote package and is kept as one item rather than
            // expanded.
            if (Directory.Exists(p) && !p.EndsWith(".key", StringComparison.OrdinalIgnoreCase))
            {
                var files = new List<string>();
                // A folder that can't be listed is skipped entirely, not partly imported.
                try { files = Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories).ToList(); } catch { continue; }
                foreach (var f in files)
                    if (!IsSystemArtifact(f) && !f.Contains(".key" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        yield return f;
            }
            else if (File.Exists(p) || Directory.Exists(p)) { if (!IsSystemArtifact(p)) yield return p; }
        }
    }

    private async Task ImportAsync(IEnumerable<string> input)
    {
        // Materialised once because the path list is counted, filtered and passed on several
        // times.
        var paths = ExpandPaths(input).ToList();
        if (paths.Count == 0) return;
        if (S.Config.Rooms.Count == 0)
        {
            if (await Dlg.Confirm(this, "Add a room first", "Decks are sorted by room, and no rooms are set up yet. Open Settings now?",
                    "Open Settings", "Cancel", Dlg.Kind.Info))
                await OpenSettings(rooms: true);
            // Checked again after Settings closes, since the user may still have added no room.
            if (S.Config.Rooms.Count == 0) return;
        }

        var initial = (RoomFilter.SelectedItem as FilterItem)?.RoomId ?? _lastImportRoom; // default to the current view's room
        var roomId = await ChooseRoomWindow.Ask(this, paths, S.Config.Rooms, initial);
        if (roomId is null) return;
        _lastImportRoom = roomId;
        // Don't quietly re-add decks already here for this room with this exact size:
        // double-dropping the same folder is the usual cause. Copies to other rooms
        // and different versions still go through.
        var dupes = S.FindDuplicates(paths, roomId);
        // Declining drops only the duplicates and adding again keeps all of them; with 7
        // duplicates the message names 5 and adds "and 2 more".
        if (dupes.Count > 0 && !await Dlg.Confirm(this, "Already in the list",
            $"{string.Join(", ", dupes.Take(5))}{(dupes.Count > 5 ? $" and {dupes.Count - 5} more" : "")} {(dupes.Count == 1 ? "is" : "are")} already in the list for this room with the same size. Add again anyway?",
            "Add again", "Cancel", Dlg.Kind.Warning))
        {
            // Duplicates are matched by file name, so every path whose name is listed is removed.
            paths = paths.Where(p => !dupes.Contains(Path.GetFileName(p))).ToList();
            if (paths.Count == 0) return;
        }
        SetBusy($"Copying {paths.Count} file{(paths.Count == 1 ? "" : "s")} into the library…");
        try
        {
            // Each progress string replaces the busy text as the copy proceeds.
            var added = await S.ImportAsync(paths, roomId, new Progress<string>(t => BusyText.Text = t));
            if (added.Count > 0)
            {
                RefreshDeckView();
                // The first added deck is selected only if the current filter shows it.
                if (_shown.Contains(added[0])) { DeckList.SelectedItem = added[0]; DeckList.ScrollIntoView(added[0]); }
            }
        }
        catch (Exception ex) { await Dlg.Info(this, "Import stopped", ex.Message, Dlg.Kind.Danger); }
        finally { SetBusy(null); UpdateCounts(); }
    }

    private void RefreshRooms_Click(object? sender, RoutedEventArgs e) => SyncAllAsync();

    /// <summary>
    /// A null text hides the busy overlay, and any other text shows it with that text.
    /// </summary>
    private void SetBusy(string? text)
    {
        var busy = text is not null;
        BusyOverlay.IsVisible = busy;
        if (busy) BusyText.Text = text!;
    }
}
