/*
 * Settings dialog that edits a working AppConfig: event details, account, library folder, backdrop
 * and desktop images, update options and the list of rooms. The constructor wires the combo box
 * sources and text handlers, builds the colour swatches, then LoadAll copies the config into the
 * controls. Room editing goes through _editing. UpdateRoomEditor fills the editor from the
 * selected room while _loading is set, and CommitRoom writes the editor back into that room's
 * RoomConfig. Image choices are copied or re-encoded into the app data folder, and each written
 * path is recorded in _createdImages.
 */
using System.Collections.ObjectModel;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;
using Sdm.Shared;
using SlideDeckManager.Models;
using SlideDeckManager.Platform;
using SlideDeckManager.Services;

namespace SlideDeckManager.App.Views;

public partial class SettingsWindow : Window
{
    private static IPlatform Os => IPlatform.Current;
    /// <summary>
    /// Every handler edits this object in place; the constructor replaces it with the config passed
    /// in.
    /// </summary>
    private AppConfig _cfg = new();
    /// <summary>
    /// Holds one RoomListItem wrapper per entry of _cfg.Rooms, in the same order; LoadAll and
    /// FindRooms_Click rebuild it from scratch.
    /// </summary>
    private readonly ObservableCollection<RoomListItem> _items = [];
    /// <summary>
    /// The room whose fields the editor shows, or null when nothing is selected; CommitRoom writes
    /// only into this room.
    /// </summary>
    private RoomListItem? _editing;
    /// <summary>
    /// Set while UpdateRoomEditor fills the controls, so the TextChanged events those assignments
    /// raise don't commit half-loaded values into a room.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Each image file this window writes to the app data folder, added only after the save
    /// succeeded.
    /// </summary>
    private readonly List<string> _createdImages = [];

    public AppConfig? Result { get; private set; }

    public bool ReplayTutorial { get; private set; }

    public SettingsWindow() => InitializeComponent();

    public SettingsWindow(AppConfig working, bool openRooms) : this()
    {
        _cfg = working;
        RoomAspect.ItemsSource = Aspects;
        PdfSlideWidth.ItemsSource = PdfWidths;
        RoomPlayback.ItemsSource = Playbacks;
        RoomsList.ItemsSource = _items;
        LibraryLabel.Text = $"Library folder on {Os.ThisComputer}";
        AccountHelp.Text =
            "One account is used for every room. Use the same name and password when running the Room Client setup. " +
            $"The password is kept in {(OperatingSystem.IsWindows() ? "Windows Credential Manager" : "the macOS Keychain")}, not in settings files.";

        // Only the name, path and backup boxes commit on every keystroke; subfolder, aspect,
        // enabled and playback reach the room when CommitRoom runs on selection change, add or
        // find.
        foreach (var box in new[] { RoomName, RoomPath, RoomBackup })
            box.TextChanged += (_, _) => RoomField_Changed();

        // Swatches must exist before LoadAll, because LoadAll ends in UpdateRoomEditor, which
        // calls HighlightSwatch over the swatch buttons.
        BuildSwatches();
        LoadAll();
        Tabs.SelectedIndex = 0;
        // With openRooms false and at least one room configured, the second tab opens; otherwise
        // the first stays selected.
        if (!openRooms && _cfg.Rooms.Count > 0) Tabs.SelectedIndex = 1;
    }

    private void LoadAll()
    {
        // _editing is cleared before the list is emptied, so any selection change raised by Clear
        // hits CommitRoom's null guard instead of writing the editor into a room.
        _editing = null;
        _items.Clear();
        foreach (var r in _cfg.Rooms) _items.Add(new RoomListItem(r));
        // UpdateRoomEditor is called directly because an empty list keeps index -1, so no
        // selection change would refresh the editor.
        RoomsList.SelectedIndex = _items.Count > 0 ? 0 : -1;
        UpdateRoomEditor();

        EventName.Text      = _cfg.EventName;
        OperatorName.Text   = _cfg.OperatorName;
        LibraryFolder.Text  = _cfg.LibraryFolder;
        AccountName.Text    = _cfg.AccountName;
        LargeFileMb.Text    = _cfg.LargeFileMb.ToString();
        // A saved width missing from PdfWidths falls back to the last entry.
        PdfSlideWidth.SelectedItem = PdfWidths.FirstOrDefault(w => w.Width == _cfg.PdfSlideWidth) ?? PdfWidths[^1];

        string? pw = null;
        // Any failure reading the credential store counts as no saved password; only whether one
        // exists is shown, never the password.
        try { pw = CredentialStore.LoadPassword(); } catch { }
        PasswordState.Text = string.IsNullOrEmpty(pw)
            ? "No password saved yet."
            : "A password is saved. Leave this empty to keep it, or type a new one to replace it.";
        PinState.Text = _cfg.HasPin ? "A PIN is set." : "No PIN is set.";

        AutoUpdateBox.IsChecked = _cfg.CheckForUpdates;
        UpdateUrlBox.Text = _cfg.UpdateUrl ?? "";
        ShowVersion();
        ShowImages();
    }

    private void ShowVersion()
    {
        // When App.State or its last result is null, only the version and platform sentence is
        // shown.
        var result = App.State?.Updater.Last;
        UpdateVersionText.Text = $"This is Slide Deck Manager {UpdateService.Version} for " +
                               $"{(OperatingSystem.IsMacOS() ? "Mac" : "Windows")}." +
                               (result != null ? " " + result.Summary : "");
    }

    // Backdrop and desktop image preview.
    // ---------------------------------------------------------------------
    private void ShowImages()
    {
        // Example: no picture and hex "000000" shows "Black" with "#000000" in the box and Remove
        // disabled; with a picture set, the mode is "Picture", the hex box is empty and Remove is
        // enabled.
        var bg = _cfg.BackdropIfPresent;
        string hex = _cfg.BackdropColourHex;

        BackdropPreview.Source = bg is null ? null : ImageLoader.Load(bg, 480);
        BackdropFrame.Background = (IBrush)UiBrushes.FromHex('#' + hex);
        BackdropMode.Text = bg != null ? "Picture" : hex == "000000" ? "Black" : $"Colour #{hex}";
        BackdropHex.Text = bg == null ? '#' + hex : "";
        RemoveBackdropButton.IsEnabled = bg != null || hex != "000000";

        var desktop = _cfg.DesktopIfPresent;
        DesktopPreview.Source = desktop is null ? null : ImageLoader.Load(desktop, 480);
        DesktopNone.IsVisible = desktop is null;
        RemoveDesktopButton.IsEnabled = desktop != null;
        // The size line appears only when Imaging.Size returns dimensions, for example "1920 ×
        // 1080" followed by the formatted file length.
        DesktopInfo.Text = desktop == null ? ""
            : Imaging.Size(desktop) is var s && s != null
                ? $"{s.Value.w} × {s.Value.h}, {Protocol.FormatBytes(new FileInfo(desktop).Length)}"
                : "";
    }

    /// <summary>
    /// Returns the local path of the single picked file, or null when the picker is cancelled or
    /// the file has no local path.
    /// </summary>
    private async Task<string?> PickImage(string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Images") { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.tif", "*.tiff", "*.gif", "*.webp", "*.heic"] },
                FilePickerFileTypes.All,
            ]
        });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    private async void ChooseBackdrop_Click(object? sender, RoutedEventArgs e)
    {
        string? file = await PickImage("Choose the event slide backdrop");
        if (file is null) return;
        try
        {
            Directory.CreateDirectory(AppConfig.AppDataFolder);
            string dest = Path.Combine(AppConfig.AppDataFolder, $"backdrop-{DateTime.Now:yyyyMMddHHmmss}.jpg");
            // Cover the whole slide, then cut off centrally.
            int wide = Imaging.SaveCroppedToFill(file, dest, 3840, 2160);
            _createdImages.Add(dest);
            _cfg.BackdropImage = dest;
            // Picture and colour are never both set; choosing a picture drops any colour.
            _cfg.BackdropColour = null;
            ShowImages();
            // The image is already adopted before the warning. For example, a returned width of
            // 1280 warns but keeps the picture.
            if (wide < 1920)
                await Dlg.Info(this, "Small image", $"The image is only {wide} pixels wide, so it may look soft on large screens.", Dlg.Kind.Warning);
        }
        catch (Exception ex) { await Dlg.Info(this, "Couldn't use that image", ex.Message, Dlg.Kind.Warning); }
    }

    /// <summary>
    /// Clears both the picture and the colour in one step.
    /// </summary>
    private void RemoveBackdrop_Click(object? sender, RoutedEventArgs e)
    { _cfg.BackdropImage = null; _cfg.BackdropColour = null; ShowImages(); }

    private void SetBackdropColour(string hex)
    {
        _cfg.BackdropImage = null;
        // Black is stored as null rather than "#000000", the same state RemoveBackdrop leaves.
        _cfg.BackdropColour = hex == "000000" ? null : "#" + hex;
        ShowImages();
    }

    private async void ChooseColour_Click(object? sender, RoutedEventArgs e)
    {
        var hex = await ColourDialog.Ask(this, _cfg.BackdropColourHex);
        if (hex != null) SetBackdropColour(hex); // cancelled keeps the existing backdrop
    }

    /// <summary>
    /// Runs both on Enter and on losing focus, so one entry can arrive twice; the comparison at the
    /// end makes the second call do nothing.
    /// </summary>
    private async void ApplyHex()
    {
        string text = BackdropHex.Text?.Trim() ?? "";
        // An empty box just redisplays the value from the config.
        if (text.Length == 0) { ShowImages(); return; }
        string? hex = PptxWriter.NormaliseHex(text);
        if (hex is null)
        {
            ShowImages();
            await Dlg.Info(this, "Not a colour", "Type a six-digit hex colour, such as #1A2B3C.", Dlg.Kind.Warning);
            return;
        }
        // Typing the current colour while a picture is shown still replaces the picture with that
        // colour.
        if (hex != _cfg.BackdropColourHex || _cfg.BackdropIfPresent != null) SetBackdropColour(hex);
    }

    private void BackdropHex_LostFocus(object? sender, RoutedEventArgs e) => ApplyHex();

    private void BackdropHex_KeyDown(object? sender, KeyEventArgs e)
    { if (e.Key == Key.Enter) { ApplyHex(); e.Handled = true; } }

    private async void ChooseDesktop_Click(object? sender, RoutedEventArgs e)
    {
        string? file = await PickImage("Choose the room machine desktop image");
        if (file is null) return;
        try
        {
            Directory.CreateDirectory(AppConfig.AppDataFolder);
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string dest;
            // Extensions in DesktopFormats are copied unchanged, with ".jpeg" renamed ".jpg"; any
            // other file is decoded and saved as JPEG. For example, "Photo.HEIC" becomes ".heic"
            // and, if that is not listed, ends up as "desktop-<timestamp>.jpg".
            if (DesktopFormats.Contains(ext))
            {
                // Check it opens at all before adopting it.
                using (Imaging.Load(file)) { }
                dest = Path.Combine(AppConfig.AppDataFolder, $"desktop-{DateTime.Now:yyyyMMddHHmmss}{(ext == ".jpeg" ? ".jpg" : ext)}");
                // The copy overwrites any file of the same timestamped name.
                File.Copy(file, dest, true);
            }
            else
            {
                dest = Path.Combine(AppConfig.AppDataFolder, $"desktop-{DateTime.Now:yyyyMMddHHmmss}.jpg");
                using var bmp = Imaging.Load(file);
                Imaging.SaveJpeg(bmp, dest);
            }
            // Any exception above skips this, so the config keeps its previous desktop image.
            _createdImages.Add(dest);
            _cfg.DesktopImage = dest;
            ShowImages();
        }
        catch (Exception ex) { await Dlg.Info(this, "Couldn't use that image", ex.Message, Dlg.Kind.Warning); }
    }

    private void RemoveDesktop_Click(object? sender, RoutedEventArgs e)
    { _cfg.DesktopImage = null; ShowImages(); }

    private void BuildSwatches()
    {
        foreach (var hex in RoomConfig.Palette)
        {
            // The Tag holds the hex value that HighlightSwatch compares against the room's colour.
            var b = new Button
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(1),
                Background = (IBrush)UiBrushes.FromHex(hex),
                BorderBrush = (IBrush)this.FindResource("BorderBrush")!,
                Tag = hex,
            };
            ToolTip.SetTip(b, hex);
            b.Classes.Add("swatch");
            b.Click += (_, _) =>
            {
                // Clicks do nothing while no room is selected.
                if (_editing is null) return;
                _editing.Config.Colour = hex;
                // Refresh lets the list entry show the new colour.
                _editing.Refresh();
                HighlightSwatch();
            };
            Swatches.Children.Add(b);
        }
    }

    private void HighlightSwatch()
    {
        foreach (var b in Swatches.Children.OfType<Button>())
        {
            // The match ignores case, so a stored "#1a2b3c" still highlights the "#1A2B3C" swatch.
            bool on = _editing != null && string.Equals((string?)b.Tag, _editing.Config.Colour, StringComparison.OrdinalIgnoreCase);
            b.BorderBrush = (IBrush)this.FindResource(on ? "TextBrush" : "BorderBrush")!;
            b.BorderThickness = new Thickness(on ? 3 : 1);
        }
    }

    private void RoomsList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The old room must be committed before UpdateRoomEditor replaces _editing; in the other
        // order, the last edits would be lost or written into the newly selected room.
        CommitRoom();
        UpdateRoomEditor();
    }

    private void UpdateRoomEditor()
    {
        _editing = RoomsList.SelectedItem as RoomListItem;
        NoRoomsHint.IsVisible = _items.Count == 0;
        RoomEditor.IsEnabled = _editing != null;
        RoomEditor.Opacity = _editing == null ? 0.4 : 1;
        TestResult.Text = "";
        _loading = true;
        var c = _editing?.Config;
        RoomName.Text     = c?.Name ?? "";
        RoomPath.Text     = c?.Path ?? "";
        RoomSub.Text      = c?.Subfolder ?? "";
        RoomBackup.Text   = c?.BackupPath ?? "";
        // An unknown or missing aspect shows "16:9", and an unmatched playback value shows the
        // first option.
        RoomAspect.SelectedItem = Aspects.Contains(c?.Aspect) ? c!.Aspect : "16:9";
        RoomEnabled.IsChecked = c?.Enabled ?? true;
        RoomPlayback.SelectedItem = Playbacks.FirstOrDefault(p => p.Value == c?.Playback) ?? Playbacks[0];
        LinkInfo.Text = c == null ? "" :
            (c.ClientId == null
                ? "Added by hand. Renames on the main machine won't be followed."
                : "Linked to the main machine's Room Client: renaming the room there updates it here automatically.") +
            (c.BackupClientId != null ? " Backup machine paired from Find rooms." : "");
        _loading = false;
        HighlightSwatch();
    }

    private void CommitRoom()
    {
        // Returning while _loading is set keeps the editor's intermediate values out of the room.
        if (_editing is null || _loading) return;
        var c = _editing.Config;
        c.Name      = RoomName.Text?.Trim() ?? "";
        c.Path      = RoomPath.Text?.Trim() ?? "";
        // Slashes at either end are removed, for example " /Talks/Day1\ " becomes "Talks/Day1".
        c.Subfolder = (RoomSub.Text ?? "").Trim().Trim('\\', '/');
        string backup = RoomBackup.Text?.Trim() ?? "";
        // A changed backup path unpairs the backup client. A change only in letter case keeps the
        // pairing, but the new text is still stored.
        if (!string.Equals(backup, c.BackupPath, StringComparison.OrdinalIgnoreCase)) c.BackupClientId = null;
        c.BackupPath = backup;
        c.Aspect    = RoomAspect.SelectedItem as string ?? "16:9";
        // An unchecked or indeterminate box stores false, though loading shows a missing room as
        // enabled.
        c.Enabled   = RoomEnabled.IsChecked ?? false;
        c.Playback  = (RoomPlayback.SelectedItem as PlaybackOption)?.Value ?? "auto";
        _editing.Refresh();
    }

    private void RoomField_Changed() { if (!_loading && _editing != null) CommitRoom(); }

    // ---------- Rooms tab ----------

    private string NextColour() =>
        RoomConfig.Palette.FirstOrDefault(p => !_cfg.Rooms.Any(r => string.Equals(r.Colour, p, StringComparison.OrdinalIgnoreCase)))
        ?? RoomConfig.Palette[_cfg.Rooms.Count % RoomConfig.Palette.Length];

    private void AddRoom_Click(object? sender, RoutedEventArgs e)
    {
        CommitRoom();
        // NextColour picks the first palette entry no room uses, ignoring case. Once all are taken
        // it cycles by room count; for example, 8 colours and 10 rooms gives entry 2.
        var r = new RoomConfig { Name = $"Room {_cfg.Rooms.Count + 1}", Colour = NextColour() };
        _cfg.Rooms.Add(r);
        var item = new RoomListItem(r);
        _items.Add(item);
        // Selecting the new item raises SelectionChanged, which loads it into the editor before
        // focus moves to its name.
        RoomsList.SelectedItem = item;
        RoomName.Focus();
        RoomName.SelectAll();
    }

    private async void FindRooms_Click(object? sender, RoutedEventArgs e)
    {
        CommitRoom();
        // Passing NextColour as a delegate lets the find window pick colours as it adds rooms.
        var win = new FindRoomsWindow(_cfg, NextColour, true);
        await win.ShowDialog(this);
        // Without reported changes, the list and editor are left as they were.
        if (!win.Changed) return;

        // The Id is kept so that, after the rebuild, the room just added is selected if there is
        // one, otherwise the previous room, otherwise the first.
        string? selectedId = _editing?.Config.Id;
        // Cleared before the rebuild for the same reason as in LoadAll.
        _editing = null;
        _items.Clear();
        foreach (var r in _cfg.Rooms) _items.Add(new RoomListItem(r));
        RoomsList.SelectedItem = _items.FirstOrDefault(i => i.Config.Id == (win.LastAddedId ?? selectedId)) ?? _items.FirstOrDefault();
        UpdateRoomEditor();
    }
}
