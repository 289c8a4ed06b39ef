using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// What a room machine publishes while it runs, so the gateway can see - and reconcile -
/// another machine's folder through the shared link.
///
/// What travels is metadata: names, sizes, what has been used, what the room machine is doing.
/// Never the files themselves.
/// </summary>
public sealed class SyncManifest
{
    /// <summary>Where the manifest is published inside a room folder, next to the decks it describes.</summary>
    public const string FileName = "manifest.json";

    public string RoomName { get; set; } = "";
    /// <summary>
    /// Defaults to main, matching RoomRoles.Normalise for publishers that leave the role out.
    /// </summary>
    public string Role { get; set; } = RoomRoles.Main;

    /// <summary>How fresh this is.</summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>Which gateway request this answers.</summary>
    public DateTime? ForRequest { get; set; }

    /// <summary>The operator this answers.</summary>
    public string? Operator { get; set; }

    public List<ManifestDeck> Decks { get; set; } = new();

    /// <summary>Actions the publisher has carried out since the last manifest.</summary>
    public List<string> Actions { get; set; } = new();

    /// <summary>
    /// Same hidden .sdm folder as used.json and wipe.json, so none of them shows as a deck.
    /// </summary>
    public static string PathIn(string folder) => Path.Combine(folder, ".sdm", FileName);

    /// <summary>Read a manifest, or null when there is none or it is unreadable - both are normal (a room app that predates it).</summary>
    public static SyncManifest? Read(string folder)
    {
        try
        {
            var path = PathIn(folder);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<SyncManifest>(File.ReadAllText(path), Protocol.Json)
                : null;
        }
        catch { return null; }
    }

    /// <summary>Publish atomically - a reader never sees a half-written file.</summary>
    public void Write(string folder)
    {
        var sdm = Directory.CreateDirectory(Path.Combine(folder, ".sdm"));
        // Hiding the folder is cosmetic, and a failure here must not stop the publish.
        try { if (OperatingSystem.IsWindows()) sdm.Attributes |= FileAttributes.Hidden; } catch { }
        var path = PathIn(folder);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Protocol.Json));
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>One deck on the other machine, enough to compare without carrying its content.</summary>
public sealed class ManifestDeck
{
    public string Name { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Size { get; set; }

    /// <summary>Whether the deck has been marked as used.</summary>
    public bool Used { get; set; }

    /// <summary>True when the deck was pulled in during the current event.</summary>
    public bool AddedInRoom { get; set; }

    /// <summary>Still in flight on the other machine.</summary>
    public bool Pending { get; set; }
}

/// <summary>
/// The comparison behind reconcile, as a pure function: what does one machine have that the
/// other does not, or has differently.
/// </summary>
public static class SyncCompare
{
    /// <summary>What differs, in the terms an operator sees: a missing deck, or one that disagrees.</summary>
    public sealed record Difference(string Name, string Problem, bool Removable = false,
        string? FileName = null, bool IsFolder = false);

    /// <summary>
    /// What keys a deck: name and kind together, because a deck and a folder may share a name,
    /// and keying by name alone would collapse the two into one.
    /// </summary>
    private static string Key(string name, bool folder) => (folder ? "D:" : "F:") + name.ToLowerInvariant();

    /// <summary>Differences between this machine's decks and the other machine's.</summary>
    public static List<Difference> WithPartner(List<RoomFile> here, List<RoomFile> there, string otherLabel)
    {
        // Grouping before ToDictionary keeps the first of any duplicate keys instead of throwing.
        // "Deck.pptx" and "deck.pptx" fold into one key, for example.
        var mine  = here.GroupBy(f => Key(f.Name, f.IsFolder)).ToDictionary(g => g.Key, g => g.First());
        var theirs = there.GroupBy(f => Key(f.Name, f.IsFolder)).ToDictionary(g => g.Key, g => g.First());
        var problems = new List<Difference>();

        // The key variable is unused; the entry's own name is shown, with a trailing slash for
        // folders.
        foreach (var (key, f) in mine.Where(x => !theirs.ContainsKey(x.Key)))
            problems.Add(new(Show(f.Name, f.IsFolder), $"only on this machine, not on the {otherLabel}", false, null));

        foreach (var (key, f) in theirs.Where(x => !mine.ContainsKey(x.Key)))
            problems.Add(new(Show(f.Name, f.IsFolder), $"only on the {otherLabel}, missing here", false, null));

        foreach (var (key, f) in mine.Where(x => theirs.ContainsKey(x.Key)))
        {
            // Same name and same kind on both machines.
            var other = theirs[key];
            // Files compare by byte size and folders by file count. The two checks are exclusive
            // because a folder's size is not compared here.
            if (!f.IsFolder && f.Size != other.Size)
                problems.Add(new(Show(f.Name, false),
                    $"different from the copy on the {otherLabel} ({Protocol.FormatBytes(f.Size)} here, {Protocol.FormatBytes(other.Size)} there)", false, null));
            else if (f.IsFolder && f.FileCount != other.FileCount)
                problems.Add(new(Show(f.Name, true), $"{f.FileCount} slides here, {other.FileCount} on the {otherLabel}", false, null));

            // A deck marked used on one machine only.
            if (f.UsedAt.HasValue != other.UsedAt.HasValue)
                problems.Add(new(Show(f.Name, f.IsFolder),
                    f.UsedAt.HasValue ? $"marked used here, not on the {otherLabel}" : $"marked used on the {otherLabel}, not here", false, null));
        }

        // Sorting by display name keeps the same deck's problems together, and a folder's slash
        // sorts it beside a file of the same name.
        return problems.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string Show(string name, bool folder) => folder ? name + "/" : name;
}
