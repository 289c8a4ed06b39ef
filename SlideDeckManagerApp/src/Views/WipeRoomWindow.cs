using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Timers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.App.Views;

/// <summary>
/// Wraps one WipeTarget for display. Detail and Dot are computed from the target's live state, so
/// after Online or ClientVersion changes a caller must call RefreshAll for bound views to update.
/// </summary>
public sealed class WipeMachine : INotifyPropertyChanged
{
    public WipeTarget Target { get; init; }

    /// <summary>
    /// A backup target reads "Backup machine". A non-backup target reads "Main machine" only when
    /// its room's config has a backup, and "Room machine" otherwise.
    /// </summary>
    public string Title =>
        Target.Backup  ? "Backup machine"
      : Target.Room.Config.HasBackup ? "Main machine" : "Room machine";

    /// <summary>one-line machine status shown under the title — folder, online
    /// state, and whether the Room Client can reset itself (a client older than
    /// 2.1.2 deletes files but can't reset the PC)</summary>
    public string Detail
    {
        get
        {
            // Online is null while the check has not answered yet, and false once the machine is
            // known to be offline.
            var online = Target.Online is null ? "checking…" : Target.Online.Value ? "online" : "offline: can't be wiped until it's back";
            var client = Target.ClientVersion is null
                ? "no Room Client answering"
                : Target.ClientCanWipe ? "Room Client " + Target.ClientVersion
                                      : "Room Client " + Target.ClientVersion + ": files are deleted, but it can't reset itself (update it to 2.1.2 or later)";
            return $"{Target.Folder} · {online} · {client}";
        }
    }

    /// <summary>
    /// Uses the same three-way Online state as Detail: null gives MutedBrush, true SuccessBrush and
    /// false DangerBrush.
    /// </summary>
    public object Dot => UiBrushes.Get(Target.Online is null ? "MutedBrush" : Target.Online.Value ? "SuccessBrush" : "DangerBrush");

    /// <summary>
    /// Raise picks up "Result" through CallerMemberName, so no property name is passed here.
    /// </summary>
    string _result = ""; public string Result { get => _result; set { _result = value; Raise(); } }
    object _resultBrush; public object ResultBrush { get => _resultBrush; set { _resultBrush = value; Raise(); } }

    public string FullTitle => Target.Label;

    public event PropertyChangedEventHandler PropertyChanged;
    void Raise([System.Runtime.CompilerServices.CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    /// <summary>
    /// Detail and Dot have no setters, so this is their only change notification.
    /// </summary>
    public void RefreshAll() { Raise(nameof(Detail)); Raise(nameof(Dot)); }
}

public sealed class WipeRoom : INotifyPropertyChanged
{
    public RoomVm Vm { get; init; }
    public string Name => Vm.Name + (Vm.Config.Enabled ? "" : "  (switched off)");
    public object Brush => Vm.Brush;
    public List<WipeMachine> Machines { get; init; } = new();

    /// <summary>
    /// Every room starts selected.
    /// </summary>
    bool _selected = true;
    public bool Selected { get => _selected; set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); } }

    public event PropertyChangedEventHandler PropertyChanged;
}

/// <summary>
/// Immutable pairing of a title with its result text and brush.
/// </summary>
public sealed record WipeResultRow(string Title, string Result, object ResultBrush);
