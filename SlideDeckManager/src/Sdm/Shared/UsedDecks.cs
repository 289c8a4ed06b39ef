using System.IO;
using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// An operator's list of the decks already sent to a room this event.
/// Stored in the room folder itself, so every operator sees the same list.
/// </summary>
public sealed class UsedDeck
{
    public string Name { get; set; } = "";
    public DateTime UsedAt { get; set; }

    /// <summary>
    /// What the deck looked like when it was marked as sent.
    /// A deck is only shown as ticked when these still match,
    /// so a deck that has been changed since reads as unsent, and needs marking again.
    /// </summary>
    public long Size { get; set; }
    /// <summary>
    /// Only checked for single files; folders are matched on FileCount instead.
    /// </summary>
    public DateTime ModifiedUtc { get; set; }
    public int FileCount { get; set; }

    /// <summary>Whether the deck is a folder rather than a single file.</summary>
    public bool IsFolder { get; set; }
}

public static class UsedDecks
{
    public const string FileName = "used.json";

    public static string PathIn(string folder) => Path.Combine(folder, ".sdm", FileName);

    /// <summary>
    /// Any read or parse failure gives an empty list, so a damaged used.json shows every deck as
    /// unsent rather than failing.
    /// </summary>
    public static List<UsedDeck> Load(string folder)
    {
        try
        {
            var path = PathIn(folder);
            return !File.Exists(path)
                ? new()
                : JsonSerializer.Deserialize<List<UsedDeck>>(File.ReadAllText(path), Protocol.Json) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>The mark for this deck, but only while the deck is still the one that was sent.</summary>
    public static UsedDeck? Find(List<UsedDeck> used, RoomFile f) => used.FirstOrDefault(u =>
        string.Equals(u.Name, f.Name, StringComparison.OrdinalIgnoreCase)
        && u.IsFolder == f.IsFolder && u.Size == f.Size
        && (f.IsFolder ? u.FileCount == f.FileCount
                       : Math.Abs((u.ModifiedUtc - f.ModifiedUtc).TotalSeconds) < 3));

    /// <summary>Mark decks as used now, replacing any earlier mark.</summary>
    public static void Mark(string folder, IEnumerable<RoomFile> decks)
    {
        var list = Load(folder);
        foreach (var f in decks)
        {
            // Drops every mark for this name whatever its kind, so a deck and a folder of the same
            // name cannot both hold a mark.
            list.RemoveAll(u => string.Equals(u.Name, f.Name, StringComparison.OrdinalIgnoreCase));
            list.Add(new UsedDeck
            {
                Name = f.Name, UsedAt = DateTime.Now,
                Size = f.Size, ModifiedUtc = f.ModifiedUtc, FileCount = f.FileCount, IsFolder = f.IsFolder
            });
        }
        Save(folder, list);
    }

    /// <summary>Clear the used mark for these decks.</summary>
    public static void Return(string folder, IEnumerable<string> names)
    {
        // A set makes each check constant-time, and duplicate names in the input are harmless.
        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var list = Load(folder);
        // Writes only when something was removed, so returning unmarked decks leaves the file
        // untouched.
        if (list.RemoveAll(u => wanted.Contains(u.Name)) > 0) Save(folder, list);
    }

    /// <summary>
    /// Runs a load, change and save with no lock, so two operators saving together can lose one of
    /// the edits.
    /// </summary>
    private static void Save(string folder, List<UsedDeck> list)
    {
        // A mark is worthless once its deck has been wiped.
        list.RemoveAll(u => u.IsFolder
            ? !Directory.Exists(Path.Combine(folder, u.Name))
            : !File.Exists(Path.Combine(folder, u.Name)));

        var sdm = Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        try { if (OperatingSystem.IsWindows()) sdm.Attributes |= FileAttributes.Hidden; } catch { }
        var path = PathIn(folder);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(list, Protocol.Json));
        // Atomic replace: readers on other machines never see half a list.
        File.Move(tmp, path, overwrite: true);
    }
}
