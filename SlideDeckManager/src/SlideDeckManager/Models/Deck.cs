/*
 * Tracks one imported slide file from import through checking, sending and use in a room, and
 * turns that state into text, badges and brushes for a bound view. Plain auto-properties hold data
 * and raise no change events. The properties with backing fields raise their own change and then
 * call ChangedDisplay, which re-raises a fixed list of derived properties so the view refreshes
 * them together. Room name, colour and the ratio warning come from the RoomConfig passed to Bind,
 * not from RoomId, so Bind must be called again whenever the assigned room or its settings change.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using Sdm.Shared;
using SlideDeckManager.Platform;

namespace SlideDeckManager.Models;

public sealed partial class Deck : INotifyPropertyChanged
{
    /// <summary>
    /// Thirty-two hex digits without dashes, made new on each construction; setting Id afterwards
    /// replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string FileName { get; set; } = "";              // what the speaker called it
    public string SourcePath { get; set; } = "";
    public string LibraryPath { get; set; } = "";           // our copy in the library folder
    public long SizeBytes { get; set; }
    /// <summary>
    /// Kinds handled by name below are pptx, pdf, image, video and keynote; any other value shows
    /// the file extension in upper case.
    /// </summary>
    public string Kind { get; set; } = "other";
    public DateTime ImportedAt { get; set; } = DateTime.Now;
    public string? CheckedBy { get; set; }
    public DateTime? CheckedAt { get; set; }
    public DateTime? SentAt { get; set; }
    /// <summary>Roles that have the deck: "primary" and/or "backup", comma separated.</summary>
    public string? SentTargets { get; set; }
    /// <summary>Sent to the primary but backup was unreachable.</summary>
    public bool BackupPending { get; set; }
    public DateTime? UsedAt { get; set; }
    public bool? UsedOnMain { get; set; }    // null = not known
    public bool? UsedOnBackup { get; set; }
    public bool AddedInRoom { get; set; }   // already in the room before we sent it
    public string? AddedDetail { get; set; } // when and by whom, if the room says
    public string AddedText
        => AddedInRoom ? "Added in the room" + (string.IsNullOrEmpty(AddedDetail) ? "" : " (" + AddedDetail + ")")
                         + ", not checked in the preview room" : "";
    public bool AddedVisibility => AddedInRoom;
    /// <summary>Marked as used on a room machine (see UsedSyncService).</summary>
    public bool IsUsed => UsedAt.HasValue;
    public bool UsedVisibility => IsUsed;
    public bool SentAsFolder { get; set; }  // sent as individual PNG slides
    public bool InfoPending { get; set; }
    string _mediaInfo = "";
    /// <summary>
    /// Null is stored as empty, so the checks below never see null; any non-empty text without the
    /// word video gets the sound badge.
    /// </summary>
    public string MediaInfo { get => _mediaInfo; set { _mediaInfo = value ?? ""; Changed(nameof(MediaInfo)); ChangedDisplay(); } }
    public bool HasEmbeddedVideo => MediaInfo.Contains("video", StringComparison.OrdinalIgnoreCase);
    public bool MediaVisibility => MediaInfo.Length > 0;
    public string MediaBadge => HasEmbeddedVideo ? "▶ video" : (MediaInfo.Length > 0 ? "♪ sound" : "");
    /// <summary>
    /// Zero or less means not measured and skips the ratio check in AllWarnings.
    /// </summary>
    public double AspectRatio { get; set; }  // measured from PDF, PPTX or image
    public List<string> Warnings { get; set; } = new();
    public string? ConvertedPath { get; set; } // PowerPoint made from the deck before sending
    public long SendSizeBytes { get; set; }
    /// <summary>
    /// The converted file takes priority over the library copy when both exist.
    /// </summary>
    public string? SendPath => ConvertedPath ?? LibraryPath;
    string? _sendBase;
    /// <summary>
    /// Blank or whitespace clears the rename; other values are trimmed, e.g. "  Opening  " is
    /// stored as "Opening" and IsRenamed becomes true.
    /// </summary>
    public string? SendBase { get => _sendBase; set { _sendBase = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); Changed(nameof(SendBase)); ChangedDisplay(); } }
    public string SendStem => SendBase ?? Path.GetFileNameWithoutExtension(FileName);
    /// <summary>
    /// A converted deck always gets .pptx, e.g. FileName talk.pdf with no SendBase and a
    /// ConvertedPath gives SendName talk.pptx.
    /// </summary>
    public string SendExtension => ConvertedPath != null ? ".pptx" : Path.GetExtension(FileName);
    public string SendName => SendStem + SendExtension;
    public bool IsRenamed => SendBase != null;
    public string OriginalText => IsRenamed ? "Speaker's file: " + FileName : "";
    /// <summary>
    /// A deck already found in the room is never converted, whatever its kind.
    /// </summary>
    public bool NeedsConversion => (Kind == "pdf" || Kind == "keynote") && !AddedInRoom;
    /// <summary>
    /// After conversion the room receives the converted file, so its size replaces the imported
    /// file's size.
    /// </summary>
    public long SizeOnRoomPc => ConvertedPath != null ? SendSizeBytes : SizeBytes;
    public int SlideCount { get; set; }
    string _note = "";
    public string Note { get => _note; set { _note = value; Changed(nameof(Note)); } }

    string? _roomId;
    public string? RoomId { get => _roomId; set { _roomId = value; Changed(nameof(RoomId)); ChangedDisplay(); } }

    DeckStatus _status;
    public DeckStatus Status { get => _status; set { _status = value; Changed(nameof(Status)); ChangedDisplay(); } }

    string? _sentName;
    string? _lastError;
    string _info = "";
    string _previewState = "Pending";
    public string? SentName { get => _sentName; set { _sentName = value; Changed(nameof(SentName)); ChangedDisplay(); } }
    public string Info { get => _info; set { _info = value; Changed(nameof(Info)); ChangedDisplay(); } }
    public string PreviewState { get => _previewState; set { _previewState = value; Changed(nameof(PreviewState)); ChangedDisplay(); } }
    public string? LastError { get => _lastError; set { _lastError = value; Changed(nameof(LastError)); ChangedDisplay(); } }
    double _progress;
    public double Progress { get => _progress; set { _progress = value; Changed(nameof(Progress)); } }

    // Resolved against the app's room list for display; not persisted separately.
    RoomConfig? _room;
    /// <summary>
    /// Sets the room that every room-dependent property reads and refreshes them; null shows "No
    /// room" and turns off the ratio check.
    /// </summary>
    public void Bind(RoomConfig? room) { _room = room; ChangedDisplay(); }

    public string RoomName => _room?.Name ?? "No room";
    /// <summary>
    /// A room with no colour, or no room at all, falls back to the grey default in
    /// UiBrushes.FromHex.
    /// </summary>
    public object RoomBrush => UiBrushes.FromHex(_room?.Colour);
    public string SizeText => Protocol.FormatBytes(SizeBytes);
    public string KindText => Kind switch
    {
        "pptx"  => "PowerPoint",
        "pdf"   => "PDF",
        "image" => "Image",
        "video" => "Video",
        "keynote" => "Keynote",
        _       => Path.GetExtension(FileName).TrimStart('.').ToUpperInvariant()
    };
    public string SubLine => $"{(IsRenamed ? "Renamed · " : "")}{RoomName} · {KindText}{(ConvertedPath != null ? " → PowerPoint" : "")} · {SizeText}";
    public string ConvertedText => ConvertedPath != null
        ? $"Sent to rooms as {SendName} ({(Kind == "keynote" ? "PowerPoint exported from Keynote" : "16:9 PowerPoint made from the PDF")}, {Protocol.FormatBytes(SendSizeBytes)})"
        : "";

    /// <summary>
    /// Sent also reports a waiting backup; any status not listed shows its enum name.
    /// </summary>
    public string StatusText => Status switch
    {
        DeckStatus.New => "New",
        DeckStatus.Checked => "Checked",
        DeckStatus.Issue => "Issue",
        DeckStatus.Queued => "Waiting for room",
        DeckStatus.Sending => "Sending",
        DeckStatus.Sent => BackupPending ? "Sent · backup waiting" : "Sent",
        DeckStatus.Replaced => "Replaced",
        _ => Status.ToString()
    };

    public bool IsSending => Status == DeckStatus.Sending;

    /// <summary>
    /// Queued and Sending share the warning brush; Replaced and any unlisted status get a fixed
    /// grey from hex rather than a resource key.
    /// </summary>
    public object? StatusBrush => Status switch
    {
        DeckStatus.New => UiBrushes.Get("MutedBrush"),
        DeckStatus.Checked => UiBrushes.Get("AccentBrush"),
        DeckStatus.Issue => UiBrushes.Get("DangerBrush"),
        DeckStatus.Queued => UiBrushes.Get("WarningBrush"),   // waiting for room — transient
        DeckStatus.Sending => UiBrushes.Get("WarningBrush"),
        DeckStatus.Sent => UiBrushes.Get("SuccessBrush"),
        _ => UiBrushes.FromHex("#5A626C")                     // replaced, other
    };

    /// <summary>Everything to flag: the checker's notes plus device problems.</summary>
    public List<string> AllWarnings
    {
        get
        {
            // Copies Warnings so the inserts below never change the stored list; each get builds a
            // new list, and WarningCount and WarningBadge rebuild it on every read.
            var list = new List<string>(Warnings);
            // Warns when the relative difference is over 2%. E.g. a 4:3 deck (1.333) in a 16:9
            // room (1.778): 0.445 / 1.778 ≈ 0.25, so it warns. A room set to "Any" has a null
            // AspectValue and is never checked.
            if (_room?.AspectValue is double want && AspectRatio > 0
                && Math.Abs(AspectRatio - want) / want > 0.02)
                list.Insert(0, $"Screen ratio is {RatioText(AspectRatio)} but {RoomName} is set to {_room.Aspect}.");
            // Inserted after the ratio warning, also at index 0, so the queue error comes first;
            // it appears only while the deck is Queued.
            if (Status == DeckStatus.Queued && !string.IsNullOrEmpty(LastError))
                list.Insert(0, LastError!);
            return list;
        }
    }
    public int WarningCount => AllWarnings.Count;
    public bool WarningVisibility => WarningCount > 0;
    public string WarningBadge => $"⚠ {WarningCount}";
    /// <summary>
    /// A blank CheckedBy is shown as "operator".
    /// </summary>
    public string CheckedText => CheckedAt.HasValue
        ? $"Checked by {(string.IsNullOrWhiteSpace(CheckedBy) ? "operator" : CheckedBy)} at {CheckedAt:HH:mm, ddd d MMM}"
        : "";
    /// <summary>
    /// Sent without SentAt gives empty text; SentAsFolder switches to the PNG-folder wording.
    /// </summary>
    public string SentText => Status switch
    {
        DeckStatus.Sent when SentAt.HasValue && !SentAsFolder =>
            $"Sent as {SentName} at {SentAt:HH:mm, ddd d MMM}",
        DeckStatus.Sent when SentAt.HasValue => $"Sent as PNG slides in folder {SentName} at {SentAt:HH:mm, ddd d MMM}",
        DeckStatus.Replaced => "Replaced by a newer version (was " + SentName + ")",
        _ => ""
    };
    public string UsedText => UsedAt.HasValue ? $"Marked as used in the room at {UsedAt:HH:mm, ddd d MMM}" : "";
    /// <summary>Known aspect ratios, by shape. Anything else gets a rounded figure.</summary>
    public static string RatioText(double r)
    {
        (string Name, double Value)[] known =
        {
            ("16:9", 16.0 / 9), ("16:10", 16.0 / 10), ("4:3", 4.0 / 3), ("21:9", 21.0 / 9),
            ("1:1", 1), ("9:16", 9.0 / 16),
            ("A4 landscape", 297.0 / 210), ("A4 portrait", 210.0 / 297),
            ("US Letter landscape", 11.0 / 8.5), ("US Letter portrait", 8.5 / 11),
        };
        // The first entry within 2% relative difference wins, in array order. E.g. 1.6 matches
        // 16:10, while 1.5 matches nothing and gives "1.50:1".
        foreach (var (name, v) in known)
            if (Math.Abs(r - v) / v < 0.02) return name;
        return r.ToString("0.00") + ":1";
    }
    public bool IsActive => Status != DeckStatus.Replaced;

    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // Not a DTO model: this is status and display, so it stays out of Shared.
    public void ChangedDisplay()
    {
        // Raises every derived name in one pass, even ones unrelated to the property just set. A
        // new derived property must be added here or the view won't refresh it. UsedAt has no
        // notifying setter, so the used-state names refresh only when this runs.
        foreach (var n in new[] {
            nameof(RoomName), nameof(RoomBrush), nameof(SubLine), nameof(StatusText), nameof(StatusBrush),
            nameof(IsSending), nameof(AllWarnings), nameof(WarningCount), nameof(WarningVisibility),
            nameof(WarningBadge), nameof(CheckedText), nameof(SentText), nameof(KindText), nameof(IsActive),
            nameof(ConvertedText), nameof(SendName), nameof(OriginalText), nameof(IsRenamed),
            nameof(MediaVisibility), nameof(MediaBadge), nameof(HasEmbeddedVideo),
            nameof(UsedAt), nameof(IsUsed), nameof(UsedText), nameof(UsedVisibility),
            nameof(AddedText), nameof(AddedVisibility) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
