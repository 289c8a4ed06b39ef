namespace Sdm.Shared;

/// <summary>
/// A room machine's report of itself, published next to the decks.
///
/// Everything here is informational and <b>display-only</b>.
/// </summary>
public sealed class RoomStatus
{
    public string ClientId { get; set; } = "";
    public string RoomName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string SharePath { get; set; } = "";
    public string DecksFolder { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>
    /// Left as a raw string; pass it through RoomRoles.Normalise before comparing, since older room
    /// apps leave it null.
    /// </summary>
    public string? Role { get; set; }

    /// <summary>Whether the room machine has finished first-run setup for this event share.</summary>
    public bool SetupComplete { get; set; }

    /// <summary>Free space on the decks volume, in bytes.</summary>
    public long FreeBytes { get; set; }

    /// <summary>Total space on the decks volume, in bytes - lets the operator show a usage bar.</summary>
    public long TotalBytes { get; set; }

    /// <summary>Whether the room PC can convert .key to .pptx. Null while unknown.</summary>
    public bool? PowerPoint { get; set; }

    /// <summary>The PowerPoint version found on the room PC - null on an old room app.</summary>
    public string? PowerPointVersion { get; set; }

    /// <summary>The room PC's operating system. Null on an old room app.</summary>
    public string? Platform { get; set; }

    /// <summary>Whether Keynote is installed on the room machine. Null on an old room app.</summary>
    public bool? Keynote { get; set; }

    /// <summary>The decks on the room machine.</summary>
    public List<RoomFile> Files { get; set; } = new();

    /// <summary>The room PC's conversion-job ids.</summary>
    public List<string>? Converts { get; set; }

    /// <summary>The last operator Refresh this machine's watcher has seen.</summary>
    public DateTime? RefreshRequestedAt { get; set; }
}

/// <summary>One deck on a room machine. Shared by the status file and the operator's side.</summary>
public sealed class RoomFile
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Compared against UsedDeck.ModifiedUtc with a 3-second tolerance for files, so keep both in
    /// UTC.
    /// </summary>
    public DateTime ModifiedUtc { get; set; }
    public bool IsFolder { get; set; }
    /// <summary>
    /// Only meaningful for folders; UsedDecks.Find and SyncCompare compare it only when IsFolder is
    /// set.
    /// </summary>
    public int FileCount { get; set; }

    /// <summary>Set when the deck has been marked as used.</summary>
    public DateTime? UsedAt { get; set; }

    /// <summary>True when the operator pulled this deck in during the current event.</summary>
    public bool AddedInRoom { get; set; }
}
