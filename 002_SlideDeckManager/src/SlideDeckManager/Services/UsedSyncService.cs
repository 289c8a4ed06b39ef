namespace SlideDeckManager.Services;

using Sdm.Shared;
using SlideDeckManager.Models;

/// <summary>
/// Keeps the used-deck lists on a room's main and backup machines in step with
/// the app.
/// </summary>
public sealed class UsedSyncService
{
    private readonly AppState _s;

    public UsedSyncService(AppState s) => _s = s;

    /// <summary>
    /// Matches by name ignoring case and by folder-or-file kind, the same rule as SyncService.Find.
    /// </summary>
    private static RoomFile? Find(List<RoomFile> files, Deck d)
        => files.FirstOrDefault(f => string.Equals(f.Name, d.SentName, StringComparison.OrdinalIgnoreCase) && f.IsFolder == d.SentAsFolder);
}
