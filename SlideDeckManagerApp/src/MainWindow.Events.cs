/*
 * Event handlers for the main window keep the preview, deck list, counts and history in step with
 * changes to decks and the log. They also route search text to filtering, hide the drop hint when
 * a drag leaves, and show the tutorial on open until the config marks it done. Static helpers set
 * count buttons and screen out system files, next to a file-picker filter for presentation, video
 * and image types.
 */
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.App;

public partial class MainWindow : Window
{
    private static readonly string[] Statuses =
        { "Unused", "Used", "Added in room", "All", "New", "Checked", "Issue", "Waiting", "Sent", "Replaced" };

    private static readonly FilePickerFileType DeckTypes = new("Presentations and media")
    {
        Patterns = new[] { "*.pptx", "*.ppt", "*.ppsx", "*.pps", "*.pptm", "*.ppsm", "*.potx",
            "*.pdf", "*.key", "*.mp4", "*.mov", "*.m4v", "*.wmv", "*.avi", "*.mkv",
            "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.tif", "*.tiff" }
    };

    // Re-renders the preview when the deck that changed is the one shown, or the one previewed
    // while several are selected.
    private void Deck_Changed(Deck d)
    {
        // With several decks selected, the preview follows the last previewed deck rather than the
        // current one.
        if (d == _current || (d == _lastPreviewed && _selected.Count > 1))
            ShowPreview(d);
    }

    private void Decks_CollectionChanged(object? s, NotifyCollectionChangedEventArgs e)
    {
        RefreshDeckView();
        UpdateCounts();
    }

    private void Log_CollectionChanged(object? s, NotifyCollectionChangedEventArgs e)
    {
        // Only added entries for the current deck reload its history; an Add event always carries
        // NewItems.
        if (_current != null && e.Action == NotifyCollectionChangedAction.Add &&
            e.NewItems!.OfType<LogEntry>().Any(l => l.DeckId == _current.Id)) LoadHistory();
    }

    private void SearchBox_TextChanged(object? s, TextChangedEventArgs e) => Filter_Changed(SearchBox, null);

    private void LogSearch_TextChanged(object? s, TextChangedEventArgs e) => _logView.Refresh();

    private void Window_DragLeave(object? s, DragEventArgs e) => DropHint.IsVisible = false;

    private void Window_Opened(object? s, EventArgs e)
    {
        if (!S.Config.TutorialDone) ShowTutorial(0);
    }

    internal static void SetCountButton(Button b, int n, string text)
    {
        // A count of zero or less hides the button, but its text is still updated.
        b.IsVisible = n > 0;
        b.Content = text;
    }

    internal static bool IsSystemArtifact(string f)
    {
        string n = Path.GetFileName(f);
        // Office lock files such as "~$talk.pptx", "._" metadata files and dotfiles are rejected
        // by name alone, without touching the disk.
        if (n.StartsWith("~$") || n.StartsWith("._") || n.StartsWith('.') ||
            n.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) ||
            n.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return true;
        // If the attributes cannot be read, the path counts as an artifact.
        try
        {
            var attr = File.GetAttributes(f);
            // A hidden or system file is an artifact, but a directory with those attributes is
            // not.
            return (attr & (FileAttributes.Hidden | FileAttributes.System)) != 0 && !Directory.Exists(f);
        }
        catch { return true; }
    }
}
