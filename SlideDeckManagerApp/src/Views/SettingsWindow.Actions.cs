/*
 * Handles the settings dialog's buttons: moving and removing rooms, choosing the library folder,
 * exporting and importing settings as JSON, and saving. Before export or save, CommitRoom and
 * CommitEvent copy what is on screen into the working config `_cfg`, so unsaved edits are
 * included. Save checks the rooms, the library folder, the large-file size and the PIN in that
 * order. It shows the first problem on its own tab through Fail, and sets Result and closes only
 * when every check passes. The on-screen room list `_items` and `_cfg.Rooms` are kept in the same
 * order. Closing without a Result deletes the images listed in `_createdImages`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Sdm.Shared;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.App.Views;

/// <summary>
/// All event settings live here: the rooms (with a test), the library folder, the large-file
/// cut-off, the appearance and the optional PIN.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>The choices for the aspect ratio.</summary>
    private static readonly string[] Aspects = { "16:9", "16:10", "4:3", "21:9", "Any" };

    /// <summary>
    /// The ways decks can be sent to a room machine, each a stored key paired with the label shown
    /// for it.
    /// </summary>
    private static readonly PlaybackOption[] Playbacks =
    {
        new("auto", "Automatic — PowerPoint if the room machine has it"),
        new("pptx", "Always send PowerPoint files"),
        new("images", "Always send 1920×1080 PNG slides"),
    };

    /// <summary>
    /// The choices for slide width; CommitEvent stores only the Width of the selected entry in
    /// PdfSlideWidth.
    /// </summary>
    private static readonly WidthOption[] PdfWidths =
    {
        new(1920, "1920 × 1080 (HD)"),
        new(2560, "2560 × 1440"),
        new(3840, "3840 × 2160 (4K)"),
    };

    private static readonly string[] DesktopFormats = { ".jpg", ".jpeg", ".png", ".bmp" };

    /// <summary>
    /// Commits the room form first so its edits are not lost, then moves the room in both lists so
    /// they stay index-aligned. For example, with three rooms and the second selected, a delta of
    /// -1 gives i=1 and j=0; a move past either end does nothing.
    /// </summary>
    private void Move(int delta)
    {
        CommitRoom();
        if (_editing == null) return;
        var i = _items.IndexOf(_editing);
        var j = i + delta;
        if (j < 0 || j >= _items.Count) return;
        // Held in a local so the same room can be selected again after the move.
        var keep = _editing;
        _items.Move(i, j);
        // Removing at i and inserting at j leaves the room at index j, the same final position
        // `_items.Move` gives it.
        _cfg.Rooms.RemoveAt(i);
        _cfg.Rooms.Insert(j, keep.Config);
        RoomsList.SelectedItem = keep;
    }

    private void Up_Click(object? sender, RoutedEventArgs e)
    {
        Move(-1);
    }

    private void Down_Click(object? sender, RoutedEventArgs e)
    {
        Move(1);
    }

    private async void RemoveRoom_Click(object? sender, RoutedEventArgs e)
    {
        if (_editing == null) return;
        // Only active decks assigned to this room are counted; the count changes the wording of
        // the confirmation, not what removal does.
        var onRoom = App.State.Decks.Count(d => d.RoomId == _editing.Config.Id && d.IsActive);
        var message = onRoom == 0
            ? "Remove " + _editing.Name + " from the room list?"
            : $"{onRoom} deck{(onRoom == 1 ? " is" : "s are")} assigned to {_editing.Name}. They'll stay in the list with no room until you move them. Nothing on the room machine is changed.";
        if (!await Dlg.Confirm(this, "Remove room?", message, "Remove room", "Cancel", Dlg.Kind.Danger))
            return;

        // `_editing` is cleared before the removal, so nothing later treats the removed room as
        // the one being edited.
        var item = _editing;
        _editing = null;
        _cfg.Rooms.Remove(item.Config);
        _items.Remove(item);
        // Selects the first remaining room, or nothing (-1) once the list is empty, and then
        // refreshes the editor for that selection.
        RoomsList.SelectedIndex = _items.Count > 0 ? 0 : -1;
        UpdateRoomEditor();
    }

    private void ShowTest(bool ok, string text)
    {
        TestResult.Text = text;
        // Picks the success or danger brush from the window's resources to match the test result.
        TestResult.Foreground = (IBrush?)this.FindResource(ok ? "SuccessBrush" : "DangerBrush");
    }

    /// <summary>The saved password for the credential screen; one that can't be read there is
    /// the same as none.</summary>
    private static string? SafeLoadPassword()
    {
        try
        {
            return CredentialStore.LoadPassword();
        }
        catch
        {
            // Any failure while reading the password is treated the same as having no saved
            // password.
            return null;
        }
    }

    private async void BrowseLibrary_Click(object? sender, RoutedEventArgs e)
    {
        var current = LibraryFolder.Text?.Trim() ?? "";
        // The picker starts in the typed folder only when it exists; otherwise it opens at its own
        // default location.
        var start = Directory.Exists(current) ? await StorageProvider.TryGetFolderFromPathAsync(current) : null;
        var picked = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the library folder",
            SuggestedStartLocation = start,
        })).FirstOrDefault()?.TryGetLocalPath();
        // Cancelling, or picking a folder with no local path, leaves the text box as it was.
        if (picked != null) LibraryFolder.Text = picked;
    }

    private async void Export_Click(object? sender, RoutedEventArgs e)
    {
        // Commits first so the export includes edits that have not been saved yet.
        CommitRoom();
        CommitEvent();
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export settings",
            SuggestedFileName = Safe(_cfg.EventName) + " settings.json",
            DefaultExtension = "json",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Slide Deck Manager settings") { Patterns = new[] { "*.json" } },
            },
        });
        var path = file?.TryGetLocalPath();
        if (path == null) return;

        // Works on a clone so that clearing fields does not change the live settings.
        var copy = _cfg.Clone();
        copy.PinHash = copy.PinSalt = null;      // the PIN is this laptop's, not the event's
        // The images and the guide flag also belong to this computer, so the exported file leaves
        // them blank or reset.
        copy.DesktopImage = copy.BackdropImage = null;
        copy.TutorialDone = false;
        JsonFile.Save(path, copy);
        await Dlg.Info(this, "Settings exported", "Saved to " + path + ". The password and PIN were not included.",
            Dlg.Kind.Success);
    }

    /// <summary>A <paramref name="s"/> that's safe inside a file name; the name is only a
    /// suggestion anyway, the operator can change it in the dialog.</summary>
    private static string Safe(string s)
    {
        // A blank event name falls back to a fixed name for the suggested file.
        if (string.IsNullOrWhiteSpace(s)) return "Slide Deck Manager";
        // Each invalid character becomes a space; for example, "Hall A: Day 1/2" becomes "Hall A
        // Day 1 2".
        foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }))
            s = s.Replace(c, ' ');
        return s.Trim();
    }

    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        var file = (await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import settings",
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Slide Deck Manager settings") { Patterns = new[] { "*.json" } },
                FilePickerFileTypes.All,
            },
        })).FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (path == null) return;

        // A file that can't be loaded, or has no room list, is rejected as not being a settings
        // file.
        var imported = JsonFile.TryLoad<AppConfig>(path);
        if (imported == null || imported.Rooms == null)
        {
            await Dlg.Info(this, "Couldn't read that file", "It isn't a Slide Deck Manager settings file.",
                Dlg.Kind.Warning);
            return;
        }
        if (!await Dlg.Confirm(this, "Replace rooms and event settings?",
            $"This replaces the event name, account name and the {_cfg.Rooms.Count} room(s) here with {imported.Rooms.Count} room(s) from the file. This computer's library folder, operator name and PIN are kept.",
            "Import", "Cancel", Dlg.Kind.Warning)) return;

        // Nothing that belongs to this machine, or its credential, comes from the file.
        imported.LibraryFolder = LibraryFolder.Text?.Trim() ?? "";
        imported.OperatorName = OperatorName.Text?.Trim() ?? "";
        imported.PinHash = _cfg.PinHash;
        imported.PinSalt = _cfg.PinSalt;
        imported.TutorialDone = _cfg.TutorialDone;
        imported.BackdropImage = _cfg.BackdropImage;
        imported.DesktopImage = _cfg.DesktopImage;
        // The imported config becomes the working copy, and LoadAll refills every control from it.
        _cfg = imported;
        LoadAll();
    }

    private async void Replay_Click(object? sender, RoutedEventArgs e)
    {
        // Only sets a flag; the guide opens after Settings closes, in whatever code reads
        // ReplayTutorial.
        ReplayTutorial = true;
        await Dlg.Info(this, "Guide", "The getting-started guide will open when you close Settings.");
    }

    private void CommitEvent()
    {
        _cfg.EventName = EventName.Text?.Trim() ?? "";
        _cfg.CheckForUpdates = AutoUpdateBox.IsChecked ?? false;
        // A blank update address is stored as null rather than as an empty string.
        _cfg.UpdateUrl = string.IsNullOrWhiteSpace(UpdateUrlBox.Text) ? null : UpdateUrlBox.Text!.Trim();
        _cfg.OperatorName = OperatorName.Text?.Trim() ?? "";
        _cfg.LibraryFolder = LibraryFolder.Text?.Trim() ?? "";
        _cfg.AccountName = AccountName.Text?.Trim() ?? "";
        // A size that isn't a positive whole number leaves the previous value; Save reads the box
        // again to report it.
        if (int.TryParse(LargeFileMb.Text?.Trim(), out var mb) && mb > 0) _cfg.LargeFileMb = mb;
        if (PdfSlideWidth.SelectedItem is WidthOption w) _cfg.PdfSlideWidth = w.Width;
    }

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        CommitRoom();
        CommitEvent();
        SaveError.Text = "";

        // The first room missing a name or a path is selected and reported on the rooms tab; the
        // name is checked before the path.
        foreach (var r in _cfg.Rooms)
        {
            if (string.IsNullOrWhiteSpace(r.Name))
            {
                RoomsList.SelectedItem = _items.First(i => i.Config == r);
                Fail("Every room needs a name.", 0);
                return;
            }
            if (string.IsNullOrWhiteSpace(r.Path))
            {
                RoomsList.SelectedItem = _items.First(i => i.Config == r);
                Fail(r.Name + " needs a network path.", 0);
                return;
            }
        }
        // Names are compared trimmed and ignoring case, so "Hall A" and "hall a " count as
        // duplicates.
        var dup = _cfg.Rooms.GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
        {
            Fail("Two rooms are called \"" + dup.Key + "\". Room names must be different.", 0);
            return;
        }

        // Relative paths are rejected; the folder must be fully qualified, such as a drive or a
        // root path.
        if (string.IsNullOrWhiteSpace(_cfg.LibraryFolder) || !Path.IsPathFullyQualified(_cfg.LibraryFolder))
        {
            Fail("Choose a full path for the library folder.", 1);
            return;
        }
        if (!int.TryParse(LargeFileMb.Text?.Trim(), out var mb) || mb <= 0)
        {
            Fail("The large file size must be a whole number of MB.", 1);
            return;
        }

        var pin = Pin1.Text ?? "";
        var pin2 = Pin2.Text ?? "";
        // Ticking RemovePin wins over any typed PIN; if both PIN boxes are empty, the current PIN
        // is kept.
        if (RemovePin.IsChecked == true)
        {
            _cfg.SetPin(null);
        }
        else if (pin.Length > 0 || pin2.Length > 0)
        {
            // For example, "123" fails here, while "1234" passes if the second box matches it.
            if (pin.Length < 4)
            {
                Fail("Use a PIN of at least 4 characters.", 3);
                return;
            }
            if (pin != pin2)
            {
                Fail("The two PINs don't match.", 3);
                return;
            }
            _cfg.SetPin(pin);
        }

        var currentLibrary = App.State.Config.LibraryFolder;
        // Compares full paths, ignoring case only on Windows, so the same folder written
        // differently does not count as a change.
        var changedLibrary = !string.Equals(Path.GetFullPath(currentLibrary), Path.GetFullPath(_cfg.LibraryFolder),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        if (changedLibrary && !await Dlg.Confirm(this, "Change library folder?",
            $"The deck list will switch to the one in {_cfg.LibraryFolder} (a new, empty list if there isn't one). The current list stays in {currentLibrary}.",
            "Switch library", "Cancel", Dlg.Kind.Warning))
            return;

        try
        {
            // Any failure creating the folder or saving the password is shown on the library tab,
            // and the window stays open.
            Directory.CreateDirectory(_cfg.LibraryFolder);
            // Only once a password has been typed: an empty box means keep the saved one.
            var password = AccountPassword.Text ?? "";
            if (password.Length > 0) CredentialStore.SavePassword(_cfg.AccountName, password);
        }
        catch (Exception ex)
        {
            Fail(ex.Message, 1);
            return;
        }

        // Result is set only here; OnClosed uses a null Result to tell a cancel from a save.
        Result = _cfg;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Result is null unless Save succeeded, so the images are deleted only when the dialog was
        // cancelled or closed.
        base.OnClosed(e);
        // Images created while the dialog was open are removed again when it is cancelled.
        if (Result == null)
            foreach (var p in _createdImages)
                try { File.Delete(p); } catch { }
    }

    private async void CheckUpdates_Click(object? sender, RoutedEventArgs e)
    {
        // Waits for the update dialog to close, then refreshes the version shown here.
        await new UpdateWindow(checkNow: true).ShowDialog(this);
        ShowVersion();
    }

    /// <summary>Shows a problem where it occurred, on the tab it occurred on.</summary>
    private void Fail(string msg, int tab)
    {
        // Callers pass 0 for room problems, 1 for the library folder, the large-file size and save
        // errors, and 3 for the PIN.
        Tabs.SelectedIndex = tab;
        SaveError.Text = msg;
    }
}
