namespace Sdm.Shared;

/// <summary>
/// The two roles a room machine can play (see <see cref="RoomAnnouncement.Role"/>).
/// Kept in one place so the strings cannot drift between machines.
/// </summary>
public static class RoomRoles
{
    /// <summary>The room's normal machine.</summary>
    public const string Main = "main";

    /// <summary>The room's backup machine.</summary>
    public const string Backup = "backup";

    /// <summary>
    /// Null and any other string compare false, so only "backup" in some casing counts as backup.
    /// </summary>
    public static bool IsBackup(string? role) => string.Equals(role, Backup, StringComparison.OrdinalIgnoreCase);

    /// <summary>Treat anything unexpected as the main machine - old announcements carry no role at all.</summary>
    public static string Normalise(string? role) => IsBackup(role) ? Backup : Main;

    /// <summary>
    /// Shares IsBackup with Normalise, so the label always agrees with the normalised role.
    /// </summary>
    public static string Label(string? role) => IsBackup(role) ? "Backup machine" : "Main machine";
}
