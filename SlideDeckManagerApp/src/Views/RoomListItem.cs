/*
 * Wraps a RoomConfig as a bindable list row whose Name, Sub and Brush are recomputed from the
 * config on every read. After the config changes, Refresh must be called so bound views re-read
 * them.
 */
using System.ComponentModel;
using SlideDeckManager.Models;

namespace SlideDeckManager.App.Views;

/// <summary>One room-list row. Raises PropertyChanged so colour/name updates propagate.</summary>
public sealed class RoomListItem : INotifyPropertyChanged
{
    public RoomListItem(RoomConfig c) { Config = c; }
    public RoomConfig Config { get; }
    public string     Name   => string.IsNullOrWhiteSpace(Config.Name) ? "(no name)" : Config.Name;
    /// <summary>
    /// A disabled room gets a "Not in use" prefix, and a blank Path shows "No path yet" instead of
    /// PrimaryDestination.
    /// </summary>
    public string     Sub    => (Config.Enabled ? "" : "Not in use · ") +
                                (string.IsNullOrWhiteSpace(Config.Path) ? "No path yet" : Config.PrimaryDestination);
    public object     Brush  => UiBrushes.FromHex(Config.Colour);

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        // Raises one event per derived property, since none of them have setters.
        foreach (var p in new[] { nameof(Name), nameof(Sub), nameof(Brush) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }
}
