/*
 * Wraps one network announcement from a room machine for a discovery list. It compares the
 * announcement with an already-added room (Existing) and, where one exists, a partner machine that
 * announced with it. Ready, UpToDate and NeedsMainFirst together decide the Note text, whether
 * adding is allowed, and the button label.
 */
using Sdm.Shared;

namespace SlideDeckManager.Models;

/// <summary>A Room Client found on the network, not yet added as a room.</summary>
public sealed class FoundRoom
{
    public RoomAnnouncement Announcement { get; init; } = new();
    public RoomConfig? Existing { get; set; }
    /// <summary>A backup that announced itself on its own, waiting for its main machine.</summary>
    public RoomAnnouncement? Partner { get; init; }

    public bool   IsBackup     => RoomRoles.IsBackup(Announcement.Role);
    public string RoomName     => !string.IsNullOrWhiteSpace(Announcement.RoomName) ? Announcement.RoomName : "(not named yet)";
    public string RoleText     => RoomRoles.Label(Announcement.Role);
    public string Detail       => $"{Announcement.MachineName}{(Announcement.Platform != null ? " (" + Announcement.Platform + ")" : "")} · {Announcement.SharePath} · {Announcement.Address}"
                                  + (Announcement.PowerPoint is true ? "\nPowerPoint " + Announcement.PowerPointVersion + " found"
                                     : Announcement.PowerPoint is false ? "\nNo PowerPoint — decks will be sent as 1920×1080 PNG slides" : "");
    public string PairCode     => Announcement.PairCode;

    public bool   Ready        => Announcement.SetupComplete;
    /// <summary>
    /// Share paths are compared ignoring case. A backup is matched only on backup path and backup
    /// client id. A main machine must also match the room name, which is compared case-sensitively.
    /// </summary>
    public bool   UpToDate     => Existing != null && (IsBackup
        ? Existing.BackupPath.Equals(Announcement.SharePath, StringComparison.OrdinalIgnoreCase) && Existing.BackupClientId == Announcement.ClientId
        : Existing.Path.Equals(Announcement.SharePath, StringComparison.OrdinalIgnoreCase) && Existing.Name == Announcement.RoomName && Existing.ClientId == Announcement.ClientId);

    /// <summary>
    /// A lone backup with neither an existing room nor a main machine has nothing to attach to.
    /// </summary>
    public bool   NeedsMainFirst => IsBackup && Existing == null && Partner == null;

    /// <summary>
    /// Tested in order, so unfinished setup hides every other message. The null-forgiving uses rely
    /// on earlier branches: the Partner! branch is reached only for a backup with no Existing, and
    /// because NeedsMainFirst was false there, Partner is set.
    /// </summary>
    public string Note => !Ready ? "Setup isn't finished on this machine yet — run it there first."
        : NeedsMainFirst ? "No room called \"" + RoomName + "\" yet, and its main machine wasn't found. Set up the main machine with the same room name, or add the room first."
        : UpToDate ? (IsBackup ? "Added as the backup machine of " + Existing!.Name + "." : "Already added.")
        : IsBackup && Existing != null ? (Existing.HasBackup ? $"Will replace {Existing.Name}'s backup machine ({Existing.BackupPath})." : "Will be added as the backup machine of " + Existing.Name + ".")
        : IsBackup ? "Will be added with its main machine " + Partner!.MachineName + "."
        : Existing != null ? $"Already added as \"{Existing.Name}\" ({Existing.Path}). Update will use the details above."
        : Partner != null ? "Its backup machine " + Partner.MachineName + " will be added too."
        : "";
    public bool   CanAdd       => Ready && !UpToDate && !NeedsMainFirst;
    /// <summary>
    /// A backup for a room that has no backup yet shows Add, even though the room itself exists.
    /// </summary>
    public string ButtonText   => UpToDate ? "Added" : Existing != null && (!IsBackup || Existing.HasBackup) ? "Update" : "Add";
}
