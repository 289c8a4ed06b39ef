namespace Sdm.Shared;

/// <summary>
/// A presence card announced by a room machine to its peers.
/// </summary>
public sealed class RoomAnnouncement
{
    /// <summary>
    /// Plain strings default to "" rather than null, so a card missing a field still deserialises
    /// and compares safely.
    /// </summary>
    public string ClientId { get; set; } = "";
    public string RoomName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string Version { get; set; } = "";

    /// <summary>
    /// How this machine relates to the event share it names - <see cref="RoomRoles.Main"/> or
    /// <see cref="RoomRoles.Backup"/>. Absent from announcements sent by older copies.
    /// </summary>
    public string? Role { get; set; }

    /// <summary>The share this machine has been wired to, "" until its first-run setup is done.</summary>
    public string SharePath { get; set; } = "";

    /// <summary>The code the operator reads out to check which machine this is.</summary>
    public string PairCode { get; set; } = "";

    /// <summary>Whether this machine has had its first-run setup applied.</summary>
    public bool SetupComplete { get; set; }

    /// <summary>Whether the room's own PC can convert .key to .pptx. Null while unknown.</summary>
    public bool? PowerPoint { get; set; }

    /// <summary>The PowerPoint version found on the room PC.</summary>
    public string? PowerPointVersion { get; set; }

    /// <summary>The room PC's operating system.</summary>
    public string? Platform { get; set; }

    /// <summary>The IP this machine answered from, filled in by the receiver.</summary>
    public string? Address { get; set; }
}
