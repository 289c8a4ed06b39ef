/*
 * Drives the main window's deck list selection. One selected deck shows its details, and two or
 * more switch to a bulk panel that previews one deck and acts on the whole set. RefreshDeckView
 * updates the displayed collection in place to the filtered, newest-first deck list, then re-runs
 * selection handling if the selection shifted. RefreshBulk recomputes the summary and the button
 * counts from the Can* predicates. Each bulk handler filters the _selected snapshot with the same
 * predicate, acts through S, then refreshes.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SlideDeckManager.Models;

namespace SlideDeckManager.App;

public partial class MainWindow : Window
{
    /// <summary>Selection in the middle list changed: show one deck, or several at once.</summary>
    private void OnSelectionChanged(Deck? justAdded)
    {
        // _selected is a snapshot copy of the list's selection, empty when SelectedItems is null,
        // and every bulk handler works from it.
        _selected = DeckList.SelectedItems?.Cast<Deck>().ToList() ?? new List<Deck>();
        // The preview picks the deck just added first, then the previously previewed deck if it is
        // still selected, otherwise the last selected item. For example, if A is previewed and B
        // and C are added with justAdded null, A stays shown.
        if (_selected.Count > 1)
        {
            // Preview one of the selected decks.
            var shown = justAdded ?? (_lastPreviewed is { } prev && _selected.Contains(prev) ? prev : _selected[^1]);
            // The single-deck selection is reset to none before the bulk panel and the preview are
            // shown.
            SelectDeck(null);
            DetailsPanel.IsVisible = false;
            NoSelectionText.IsVisible = false;
            BulkPanel.IsVisible = true;
            _lastPreviewed = shown;
            ShowPreview(shown);
            RefreshBulk();
            return;
        }
        BulkPanel.IsVisible = false;
        var one = _selected.FirstOrDefault();
        // SelectDeck runs when the single deck differs from _current or when nothing is selected,
        // so the empty case always goes through.
        if (one != _current || one == null) SelectDeck(one);
        // Keep this as the "most recently shown" one, so selecting further decks (which replaces
        // the preview) still lets the user get back here.
        _lastPreviewed = _current;
    }

    private void RefreshDeckView()
    {
        // This is the target order: decks passing DeckFilter, newest ImportedAt first.
        var shown = S.Decks.Where(DeckFilter)
            .OrderByDescending(d => d.ImportedAt).ToList();
        var before = DeckList.SelectedItems?.Cast<Deck>().ToList() ?? new List<Deck>();
        // The flag stays set while _shown is edited, so selection changes raised by these edits
        // can be told apart; finally clears it even if an edit throws.
        _restoringSelection = true;
        try
        {
            var keep = shown.ToHashSet();
            // Removal walks backwards so RemoveAt doesn't shift indexes still to be visited.
            for (int i = _shown.Count - 1; i >= 0; i--) if (!keep.Contains(_shown[i])) _shown.RemoveAt(i);
            // Each target position either already matches, gets its deck moved from later in
            // _shown, or gets a new insert. For example, _shown [A,B] with target [C,A,B] inserts
            // C at 0 and leaves A and B untouched. Existing objects are moved rather than
            // re-added.
            for (int i = 0; i < shown.Count; i++)
            {
                if (i < _shown.Count && _shown[i] == shown[i]) continue;
                var at = _shown.IndexOf(shown[i]);
                if (at >= 0) _shown.Move(at, i); else _shown.Insert(i, shown[i]);
            }
        }
        finally { _restoringSelection = false; }
        var after = DeckList.SelectedItems?.Cast<Deck>().ToList() ?? new List<Deck>();
        // Selection handling re-runs if the edits changed the list's selection or if it no longer
        // matches the _selected snapshot.
        if (!after.SequenceEqual(before) || !after.SequenceEqual(_selected)) OnSelectionChanged(null);
    }

    // ============================ Bulk actions ============================

    private static bool CanCheck(Deck d) => d.Status is not (DeckStatus.Sending or DeckStatus.Replaced)
        && (!d.CheckedAt.HasValue || d.Status == DeckStatus.Issue);
    /// <summary>
    /// These predicates decide which decks each bulk action applies to, and the buttons and
    /// handlers share them so counts and actions agree. CanCheck above skips decks that are already
    /// checked unless they are marked as an issue.
    /// </summary>
    private static bool CanSend(Deck d) => d.Status is DeckStatus.New or DeckStatus.Checked or DeckStatus.Issue;
    private static bool CanIssue(Deck d) => d.Status is not (DeckStatus.Sending or DeckStatus.Replaced);
    private static bool CanRemove(Deck d) => d.Status is DeckStatus.New or DeckStatus.Checked or DeckStatus.Issue or DeckStatus.Replaced;
    private static bool CanMove(Deck d) => d.Status is not (DeckStatus.Sending or DeckStatus.Replaced);

    private void RefreshBulk()
    {
        var sel = _selected;
        // Below two decks the bulk panel is hidden, so there's nothing to fill.
        if (sel.Count < 2) return;
        BulkTitle.Text = $"{sel.Count} decks selected";
        // The status line groups by StatusText, giving for example "3 new · 2 sent".
        var counts = sel.GroupBy(d => d.StatusText).Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}");
        // Decks with no RoomId count as "no room". If every deck shares one entry, the summary
        // reads "All for" that room.
        var rooms = sel.Select(d => d.RoomId == null ? "no room" : d.RoomName).Distinct().ToList();
        BulkSummary.Text = string.Join(" · ", counts) + "\n"
            + (rooms.Count == 1 ? $"All for {rooms[0]}" : "Rooms: " + string.Join(", ", rooms));
        // Only the first 12 names are listed: with 15 selected, BulkMore reads "and 3 more".
        BulkNames.ItemsSource = sel.Take(12).ToList();
        BulkMore.Text = sel.Count > 12 ? $"and {sel.Count - 12} more" : "";
        BulkMore.IsVisible = sel.Count > 12;
        // Rooms can be added while the app is running.
        var oldRoom = BulkRoom.SelectedItem as RoomConfig;
        BulkRoom.ItemsSource = S.Config.Rooms.ToList();
        // The previous room pick is kept while it's still configured. Otherwise the room shared by
        // every selected deck is preselected, or nothing if they differ.
        BulkRoom.SelectedItem = (oldRoom is not null && S.Config.Rooms.Contains(oldRoom)) ? oldRoom :
            (rooms.Count == 1 ? S.Config.Rooms.FirstOrDefault(x => x.Id == sel[0].RoomId) : null);
        BulkMoveButton.IsEnabled = sel.Any(CanMove);
        // nw counts decks queued for sending and np counts decks already sent; these feed the
        // cancel and pull-back buttons.
        int nc = sel.Count(CanCheck), ns = sel.Count(CanSend), nw = sel.Count(d => d.Status == DeckStatus.Queued),
            np = sel.Count(d => d.Status == DeckStatus.Sent), na = sel.Count(CanIssue), nr = sel.Count(CanRemove);
        SetCountButton(BulkCheckButton, nc, Shortcut.With($"Mark {Count(nc, sel.Count)} as checked", "K"));
        SetCountButton(BulkSendButton, ns, Shortcut.With($"Send {Count(ns, sel.Count)} to {(rooms.Count == 1 ? rooms[0] : "their rooms")}", "Enter"));
        SetCountButton(BulkCancelButton, nw, $"Cancel {Count(nw, sel.Count)} waiting to send");
        SetCountButton(BulkPullBackButton, np, $"Pull back {Count(np, sel.Count)} from rooms");
        SetCountButton(BulkIssueButton, na, Shortcut.With($"Mark {Count(na, sel.Count)} as issue", "I"));
        SetCountButton(BulkRemoveButton, nr, $"Remove {Count(nr, sel.Count)} from list");
    }

    /// <summary>
    /// Returns "both" when all of two apply, "all N" when all of more apply, else the bare number.
    /// For example, 3 of 5 gives "3" and 5 of 5 gives "all 5".
    /// </summary>
    private static string Count(int n, int total) => n == total ? (total == 2 ? "both" : $"all {total}") : $"{n}";

    private void BulkClear_Click(object sender, RoutedEventArgs e) => DeckList.UnselectAll();

    private void BulkCheck_Click(object sender, RoutedEventArgs e)
    {
        var list = _selected.Where(CanCheck).ToList();
        if (list.Count == 0) return;
        foreach (var d in list) S.MarkChecked(d);
        RefreshBulk();
    }

    private async void BulkIssue_Click(object sender, RoutedEventArgs e)
    {
        var list = _selected.Where(CanIssue).ToList();
        if (list.Count == 0) return;
        var note = await Dlg.Prompt(this, $"Mark {list.Count} decks as issue", "What's wrong? This note replaces each deck's current note and is saved in the log.", initial: "", ok: "Mark issue");
        // A null note means the prompt was dismissed. An empty note is still applied to every
        // deck.
        if (note is null) return;
        foreach (var d in list) S.MarkIssue(d, note);
        RefreshBulk();
    }

    private async void BulkSend_Click(object sender, RoutedEventArgs e)
    {
        var list = _selected.Where(CanSend).ToList();
        if (list.Count == 0) return;

        // Decks whose room lookup returns null, or whose room is disabled, are counted for the
        // dialog and left out of go.
        int noRoom = list.Count(d => S.Config.Room(d.RoomId) == null);
        var offRooms = list.Where(d => { var rr = S.Config.Room(d.RoomId); return rr is not null && !rr.Enabled; }).ToList();
        var go = list.Except(list.Where(d => S.Config.Room(d.RoomId) == null)).Except(offRooms).ToList();
        if (go.Count == 0)
        {
            await Dlg.Info(this, "Nothing to send",
                "None of these decks has a room that's switched on. Choose a room with Move to room first.",
                Dlg.Kind.Warning);
            return;
        }

        // Name what's about to be queued, listed by room.
        var lines = new List<string>();
        foreach (var room in go.GroupBy(d => d.RoomName))
            lines.Add($"{room.Key}: {room.Count()}");
        // Issue decks are excluded from notChecked, so each deck adds to at most one warning line.
        int notChecked = go.Count(d => !d.CheckedAt.HasValue && d.Status != DeckStatus.Issue);
        int issues = go.Count(d => d.Status == DeckStatus.Issue);
        if (notChecked > 0) lines.Add($"\n{notChecked} not checked yet.");
        if (issues > 0) lines.Add($"{issues} marked as an issue.");
        if (noRoom > 0) lines.Add($"{noRoom} skipped: no room chosen.");
        if (offRooms.Count > 0) lines.Add($"{offRooms.Count} skipped: room switched off.");
        // This count comes from the whole selection, since CanSend already dropped Sent decks from
        // list.
        int alreadySent = _selected.Count(d => d.Status == DeckStatus.Sent);
        if (alreadySent > 0) lines.Add($"{alreadySent} already sent (not resent).");

        // Unchecked or issue decks turn the dialog into a warning with a "Send anyway" button.
        bool warn = notChecked > 0 || issues > 0;
        if (!await Dlg.Confirm(this, $"Send {go.Count} deck{(go.Count == 1 ? "" : "s")}?", string.Join("\n", lines),
                ok: warn ? "Send anyway" : "Send", cancel: "Cancel", kind: warn ? Dlg.Kind.Warning : Dlg.Kind.Info)) return;

        foreach (var d in go) S.QueueSend(d);
        RefreshBulk();
    }

    private void BulkCancel_Click(object sender, RoutedEventArgs e)
    {
        // There is no empty check here: with nothing queued the loop doesn't run and the panel is
        // still refreshed.
        var list = _selected.Where(d => d.Status == DeckStatus.Queued).ToList();
        foreach (var d in list) S.CancelQueued(d);
        RefreshBulk();
    }

    private async void BulkPullBack_Click(object sender, RoutedEventArgs e)
    {
        var list = _selected.Where(d => d.Status == DeckStatus.Sent).ToList();
        if (list.Count == 0) return;
        if (!await Dlg.Confirm(this, $"Pull back {list.Count} deck{(list.Count == 1 ? "" : "s")}?",
                "They'll be moved off the room machines into each room's _withdrawn folder (not deleted). Any that are open on a room machine will fail until closed.",
                ok: "Pull back", cancel: "Cancel", kind: Dlg.Kind.Danger)) return;
        var errors = new List<string>();
        // Decks are pulled back one at a time, with the busy text updated for each. Failures are
        // collected instead of stopping the loop, then shown together.
        for (int i = 0; i < list.Count; i++)
        {
            SetBusy($"Pulling back {i + 1} of {list.Count}: {list[i].SendName}…");
            var err = await S.PullBackAsync(list[i]);
            if (err != null) errors.Add($"{list[i].SendName}: {err}");
        }
        SetBusy(null);
        if (errors.Count > 0)
            await Dlg.Info(this, $"{errors.Count} couldn't be pulled back", string.Join("\n\n", errors), Dlg.Kind.Danger);
        RefreshBulk();
    }

    private async void BulkMove_Click(object sender, RoutedEventArgs e)
    {
        if (BulkRoom.SelectedItem is not RoomConfig room) { await Dlg.Info(this, "Choose a room", "Pick the room to move the decks to.", Dlg.Kind.Warning); return; }
        // Decks already in the target room are skipped, as are decks that CanMove rejects.
        var list = _selected.Where(d => CanMove(d) && d.RoomId != room.Id).ToList();
        if (list.Count == 0) { await Dlg.Info(this, "Nothing to move", "The selected decks are already in " + room.Name + " (or busy sending).", Dlg.Kind.Info); return; }
        // Sent decks are counted separately so the dialog can say they'll be pulled back and
        // resent.
        int wasElsewhere = list.Count(d => d.Status == DeckStatus.Sent);
        var msg = $"{list.Count} deck{(list.Count == 1 ? "" : "s")} will move to {room.Name}.";
        var extra = wasElsewhere > 0 ? $"\n\n{wasElsewhere} {(wasElsewhere == 1 ? "is" : "are")} already on another room's machine: pulled back from there and sent to {room.Name}." : "";
        if (!await Dlg.Confirm(this, $"Move to {room.Name}?", msg + extra, ok: "Move")) return;

        var errors = new List<string>();
        for (int i = 0; i < list.Count; i++)
        {
            SetBusy($"Moving {i + 1} of {list.Count} to {room.Name}…");
            var err = await S.MoveToRoomAsync(list[i], room.Id);
            if (err != null) errors.Add($"{list[i].SendName}: {err}");
        }
        SetBusy(null);
        if (errors.Count > 0)
            await Dlg.Info(this, $"{errors.Count} couldn't be moved", string.Join("\n\n", errors), Dlg.Kind.Danger);
        // Unlike the other bulk actions, a move also re-runs RefreshDeckView, which rechecks the
        // selection before the bulk panel is refreshed.
        RefreshDeckView();
        RefreshBulk();
    }

    private async void BulkRemove_Click(object sender, RoutedEventArgs e)
    {
        var list = _selected.Where(CanRemove).ToList();
        if (list.Count == 0) return;
        // The kept count is the selected decks that CanRemove rejects, such as those queued or
        // sent.
        var kept = list.Count >= _selected.Count ? "" : $"\n\n{_selected.Count - list.Count} selected deck(s) that are sent or waiting to send are kept.";
        if (!await Dlg.Confirm(this, $"Remove {list.Count} deck{(list.Count == 1 ? "" : "s")} from the list?",
                $"They and their library copies will be removed from {Os.ThisComputer}. Nothing on the room machines is touched.{kept}",
                ok: "Remove", cancel: "Cancel", kind: Dlg.Kind.Danger)) return;
        // list was copied from _selected before the selection is cleared, so the removal loop
        // doesn't depend on the selection afterwards.
        DeckList.UnselectAll();
        foreach (var d in list) S.Remove(d);
    }
}
