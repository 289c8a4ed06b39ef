using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// The read-me beside a deck on the share, at .sdm/info/&lt;name on the share&gt;.json: the note,
/// media, who checked and sent it, or that it was added in the room. The Room Client shows it
/// beside the deck and writes one for a file that turns up in its folder.
/// </summary>
public sealed class DeckInfo
{
    public const string Folder = "info";

    /// <summary>The deck's name on the share, extension included.</summary>
    public string Name { get; set; } = "";
    /// <summary>The speaker's file, when renamed or converted.</summary>
    public string? OriginalName { get; set; }
    public string? Note { get; set; }
    public string? Media { get; set; }
    public bool HasEmbeddedVideo { get; set; }
    public bool SentAsSlideImages { get; set; }
    public string? CheckedBy { get; set; }
    public string? SentBy { get; set; }
    public DateTime? SentAt { get; set; }
    public bool AddedInRoom { get; set; }
    /// <summary>Which machine it was added on, e.g. "GFX-ROOM1".</summary>
    public string? AddedOn { get; set; }
    public DateTime? AddedAt { get; set; }

    /// <summary>A bare name: not "." or "..", no folders, nothing rooted.</summary>
    internal static bool IsPlainName(string name) =>
        name.Length > 0 && name is not ("." or "..") && name.IndexOfAny(['/', '\\']) < 0 && !Path.IsPathRooted(name);

    static string? PathIn(string folder, string deckName) =>
        IsPlainName(deckName) ? Path.Combine(folder, ".sdm", Folder, deckName + ".json") : null;

    /// <summary>Null when there is none, or it can't be read.</summary>
    public static DeckInfo? Read(string folder, string deckName)
    {
        try
        {
            return PathIn(folder, deckName) is { } path && File.Exists(path)
                ? JsonSerializer.Deserialize<DeckInfo>(File.ReadAllText(path), Protocol.Json)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Writes atomically; throws when it can't.</summary>
    public static void Write(string folder, DeckInfo info)
    {
        var path = PathIn(folder, info.Name) ?? throw new ArgumentException($"'{info.Name}' isn't a plain deck name.");
        var sdm = Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        try { if (OperatingSystem.IsWindows()) sdm.Attributes |= FileAttributes.Hidden; } catch { }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(info, Protocol.Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Best effort; never throws.</summary>
    public static void Delete(string folder, string deckName)
    {
        try { if (PathIn(folder, deckName) is { } path) File.Delete(path); } catch { }
    }
}
