/*
 * Binds the deck list, log grid and room cards to the shared application state, subscribes to its
 * change events and runs an initial refresh. Changes to the queue, rooms or deck previews flow
 * into OnQueueChanged, BuildRoomFilters and Deck_Changed, which rebuild the status text, filter
 * choices and counts. DeckFilter and LogFilter decide which rows are visible from the room and
 * status combo boxes and the search text; changing any of these refreshes the matching view.
 * Selection changes pass the last newly added deck to OnSelectionChanged unless a restore is in
 * progress.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SlideDeckManager.Models;
using SlideDeckManager.Platform;
using SlideDeckManager.Services;
namespace SlideDeckManager.App;

/// <summary>The main operator console.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// DeckList shows this collection rather than S.Decks, so only decks placed here appear;
    /// UpdateCounts compares its size with S.Decks to tell whether a filter is hiding anything.
    /// </summary>
    private readonly ObservableCollection<Deck> _shown = [];
    /// <summary>
    /// Views S.LogEntries through LogFilter, so the grid hides entries without copying them;
    /// calling Refresh re-runs the filter.
    /// </summary>
    private readonly DataGridCollectionView _logView;
    private Deck? _current;                       // single-deck preview target
    private List<SlideThumb> _slides = [];
    private bool _settingRoom;
    private string? _lastImportRoom;
    private List<FilterItem> _roomFilterItems = [];

    // Selection — several decks can be selected at once for bulk actions
    private List<Deck> _selected = [];
    /// <summary>
    /// While true, DeckList_SelectionChanged ignores selection events, so changing the selection
    /// from code does not re-enter OnSelectionChanged.
    /// </summary>
    private bool _restoringSelection;
    private Deck? _lastPreviewed;
    private bool _syncing;
    private bool _closeConfirmed;
    private int _tutStep;

    /// <summary>
    /// Static, so every window reads and writes the same App.State.
    /// </summary>
    private static AppState S => App.State;
    private static IPlatform Os => IPlatform.Current;

    public MainWindow()
    {
        InitializeComponent();
        S.Updater.Changed += RefreshUpdateButton;
        DeckList.ItemsSource = _shown;
        // Created after InitializeComponent because LogFilter reads LogRoomFilter and LogSearch,
        // which must already exist.
        _logView = new DataGridCollectionView(S.LogEntries) { Filter = LogFilter };
        LogGrid.ItemsSource = _logView;

        StatusFilter.ItemsSource = Statuses;
        // With nothing selected, DeckFilter falls back to "Unused", so an initial index is set
        // explicitly.
        StatusFilter.SelectedIndex = 0;
        RoomCards.ItemsSource = S.Rooms;
        RoomCards.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<RoomVm>((_, _) => RoomCardTemplate.Build(this));
        BuildRoomFilters();

        // Tooltips spell out the keyboard shortcut
        ToolTip.SetTip(AddFilesButton, Shortcut.Label("O"));
        NoSelectionText.Text = "Select a deck to see its details.\n"
            + (Shortcut.IsMac ? "⌘-click or Shift-click" : "Ctrl+click or Shift+click")
            + " to select several.";

        CheckButton.Content = Shortcut.With("Mark as checked", "K");
        IssueButton.Content = Shortcut.With("Mark issue", "I");
        if (Shortcut.IsMac) RefreshAllButton.Content = Shortcut.With("Refresh all", "R");
        RevealButton.Content = Shortcut.IsMac ? "Show in Finder" : "Show in folder";

        S.QueueChanged += OnQueueChanged;
        S.RoomsChanged += BuildRoomFilters;
        S.DeckPreviewUpdated += Deck_Changed;
        S.Decks.CollectionChanged += Decks_CollectionChanged;
        S.LogEntries.CollectionChanged += Log_CollectionChanged;

        SearchBox.TextChanged += SearchBox_TextChanged;
        LogSearch.TextChanged += LogSearch_TextChanged;

        // Direct plus Bubble routing lets drags over child controls, as well as over the window
        // itself, reach these handlers.
        AddHandler(DragDrop.DragOverEvent, Window_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, Window_DragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, Window_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tunnel routing lets the window see key presses before a focused child such as a text box
        // handles them.
        AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Tunnel);

        RefreshHeader();
        RefreshDeckView();
        UpdateCounts();
        OnQueueChanged();
        // Starts with no deck selected, so the details area opens in its empty state.
        SelectDeck(null);
        RefreshUpdateButton();

        // New users get a guided tour the first time, laid over a window that is already shown
        Opened += Window_Opened;
    }

    private void RefreshHeader()
    {
        EventText.Text = string.IsNullOrWhiteSpace(S.Config.EventName) ? "" : "·  " + S.Config.EventName;
        Title = string.IsNullOrWhiteSpace(S.Config.EventName) ? "Slide Deck Manager"
            : $"{S.Config.EventName} — Slide Deck Manager";
        OperatorText.Text = "Operator: " + S.OperatorName;
        LibraryText.Text = "Library: " + S.Config.LibraryFolder;
    }

    private void OnQueueChanged()
    {
        var sending = S.Decks.Count(d => d.Status == DeckStatus.Sending);
        var waiting = S.Decks.Count(d => d.Status == DeckStatus.Queued);
        var needBackup = S.Decks.Count(d => d.Status == DeckStatus.Sent && d.BackupPending);

        var parts = new List<string>();
        if (sending > 0) parts.Add($"Sending {sending}");
        if (waiting > 0) parts.Add($"{waiting} waiting for a room");
        if (needBackup > 0) parts.Add($"{needBackup} waiting for a backup machine");
        if (parts.Count == 0) parts.Add("Nothing waiting to send");
        // The pattern matches only when PresentationApp is non-null; otherwise the text names the
        // apps that were looked for on this platform.
        parts.Add(Os.PresentationApp is { } app
            ? "Previews by " + app
            : OperatingSystem.IsMacOS()
                ? "PowerPoint and Keynote not found — no slide thumbnails"
                : "PowerPoint not found — no slide thumbnails");
        QueueText.Text = string.Join("   ·   ", parts);
        RefreshDeckView();
        UpdateCounts();
        // Only refreshes the preview actions when a deck is shown.
        if (_current != null) UpdateActions();
        // The bulk panel is refreshed only when more than one deck is selected.
        if (_selected.Count > 1) RefreshBulk();
    }

    private void UpdateCounts()
    {
        var shown = _shown.Count;
        // For example, 3 visible out of 10 reads "3 of 10 decks"; 1 of 1 reads "1 deck".
        CountText.Text = shown == S.Decks.Count
            ? $"{shown} deck{(shown == 1 ? "" : "s")}"
            : $"{shown} of {S.Decks.Count} decks";
        EmptyDrop.IsVisible = S.Decks.Count == 0;
    }

    private void BuildRoomFilters()
    {
        // Room ids are saved before the lists are rebuilt so each selection survives; "All rooms"
        // has a null id, so a null id selects it again, and a deleted room falls back to items[0].
        var keep = (RoomFilter.SelectedItem as FilterItem)?.RoomId;
        var keepLog = (LogRoomFilter.SelectedItem as FilterItem)?.RoomId;

        var items = new List<FilterItem> { new() { Label = "All rooms" } };
        items.AddRange(S.Config.Rooms.Select(r => new FilterItem { Label = r.Name, RoomId = r.Id }));
        _roomFilterItems = items;

        RoomFilter.ItemsSource = items;
        RoomFilter.SelectedItem = items.FirstOrDefault(i => i.RoomId == keep) ?? items[0];

        // A separate list with the same FilterItem objects, so the two combo boxes can select
        // independently.
        var logItems = items.ToList();
        LogRoomFilter.ItemsSource = logItems;
        LogRoomFilter.SelectedItem = logItems.FirstOrDefault(i => i.RoomId == keepLog) ?? logItems[0];

        DeckRoomItems();
        NoRoomsText.IsVisible = S.Rooms.Count == 0;
        RefreshHeader();
    }

    // --- Deck list filtering ----------------------------------------------

    private bool DeckFilter(Deck d)
    {
        // A null RoomId means "All rooms" and skips the room check.
        if ((RoomFilter.SelectedItem as FilterItem) is { RoomId: not null } room && d.RoomId != room.RoomId)
            return false;

        var status = (StatusFilter.SelectedItem as string) ?? "Unused";
        // "Waiting" covers both Queued and Sending; any other label is compared with the
        // DeckStatus name, so "Sent" matches DeckStatus.Sent.
        var statusOk = status switch
        {
            "Unused" => !d.IsUsed,
            "Used" => d.IsUsed,
            "Added in room" => d.AddedInRoom && !d.IsUsed,
            "All" => true,
            "Waiting" => d.Status is DeckStatus.Queued or DeckStatus.Sending,
            _ => d.Status.ToString() == status,
        };
        if (!statusOk) return false;

        // Case-insensitive substring match on file name, send name or note; for example "keynote"
        // matches "Keynote_Final.pptx". Blank text matches everything.
        var q = SearchBox.Text?.Trim() ?? "";
        return q.Length == 0 || d.FileName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || d.SendName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || d.Note.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void Filter_Changed(object? sender, SelectionChangedEventArgs? e)
    {
        // Returns early when DeckList or the shared state is not yet set.
        if (DeckList is null || S is null) return;
        RefreshDeckView();
        UpdateCounts();
    }

    private bool LogFilter(object? o)
    {
        if (o is not LogEntry log) return false;
        // Log entries store the room by name, so they are matched against the filter's Label
        // rather than its RoomId.
        if ((LogRoomFilter.SelectedItem as FilterItem) is { RoomId: not null } room && log.Room != room.Label)
            return false;
        var q = LogSearch.Text?.Trim() ?? "";
        return q.Length == 0 || log.File.Contains(q, StringComparison.OrdinalIgnoreCase)
            || log.Action.Contains(q, StringComparison.OrdinalIgnoreCase)
            || log.Detail.Contains(q, StringComparison.OrdinalIgnoreCase)
            || log.Operator.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void LogFilter_Changed(object? sender, SelectionChangedEventArgs? e)
    {
        // _logView stays null until the constructor assigns it after InitializeComponent, so a
        // selection event raised before then is ignored.
        if (_logView is not null) _logView.Refresh();
    }

    private void DeckList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_restoringSelection) return;
        // When several decks are added at once, the last one becomes the focus; when items are
        // only removed, this passes null.
        OnSelectionChanged(e.AddedItems.OfType<Deck>().LastOrDefault());
    }
}
