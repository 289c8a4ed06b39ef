using System.Text.RegularExpressions;

namespace SlideDeckManager.Services;

/// <summary>The file or folder name a send will put in the destination, and what it will set aside.</summary>
/// <param name="FinalName">Written under this name (extension or ".sdmdir" included).</param>
/// <param name="ToArchive">Names already there that are versions of the same deck: set aside under _old.</param>
/// <param name="Overwrite">Re-send under the same name: overwrite the same version instead of setting an older one aside.</param>
public sealed record SendPlan(string FinalName, IReadOnlyList<string> ToArchive, bool Overwrite);

/// <summary>
/// How the slide deck manager tells versions of a deck apart. No Mac, no network: a pure function.
/// A deck is "slides.pptx"; its next version is "slides_v2.pptx". A deck that is a folder keeps its
/// name: "Keynote_Corp_v3.sdmdir" is version 3 of "Keynote_Corp.sdmdir".
/// </summary>
public static partial class Versioning
{
    private const string DirExt = ".sdmdir";

    // basename ending in "_v<digits>"
    [GeneratedRegex(@"^(?<base>.*?)_v(?<n>\d+)$", RegexOptions.IgnoreCase)]
    private static partial Regex VersionSuffix();

    /// <summary>Base name without version and extension: "slides_v2.pptx" → "slides".</summary>
    public static string BaseName(string fileName)
    {
        // The extension is dropped before matching, so "slides_v2.pptx" is tested as "slides_v2".
        // A name that is only "_v3" has an empty base and stays "_v3".
        var name = Path.GetFileNameWithoutExtension(fileName);
        var m = VersionSuffix().Match(name);
        return m.Success && m.Groups["base"].Value.Length > 0 ? m.Groups["base"].Value : name;
    }

    /// <summary>Version of a deck: "slides_v2.pptx" → 2, "slides.pptx" → 1.</summary>
    public static int VersionOf(string fileName)
    {
        // Same guard as BaseName: an empty base or a number too large for int falls back to 1, so
        // "x_v99999999999.pptx" counts as version 1.
        var name = Path.GetFileNameWithoutExtension(fileName);
        var m = VersionSuffix().Match(name);
        return m.Success && m.Groups["base"].Value.Length > 0 && int.TryParse(m.Groups["n"].Value, out var n)
            ? n
            : 1;
    }

    /// <summary>
    /// Two names are the same deck when both the base name and the extension match, ignoring case.
    /// "Slides_V2.PPTX" and "slides.pptx" therefore belong together.
    /// </summary>
    private static bool SameDeck(string a, string b) =>
        string.Equals(BaseName(a), BaseName(b), StringComparison.OrdinalIgnoreCase)
        // Extensions compare too ("slides.pptx" and "slides.key" aren't versions of each other)
        && string.Equals(Path.GetExtension(a), Path.GetExtension(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What to send to the destination.
    /// Re-sending the same thing doesn't create a new version: you fix the slide and send again, and the
    /// destination has to hold one deck and not colleagues' files with version suffixes.
    /// </summary>
    /// <param name="previousSentName">The name it was sent under the other times (the deck's <c>SentName</c>).</param>
    public static SendPlan Plan(IEnumerable<string> existing, string fileName, string? previousSentName)
    {
        // What is in the destination, and what of it belongs to this same deck (version of it)
        var all = existing.ToList();
        // Versions of this deck only; other decks in the destination are never set aside.
        var versions = all.Where(e => SameDeck(e, fileName)).ToList();

        // Re-send: the one it was sent as before, overwriting it. The deck's other versions are set aside
        if (previousSentName != null && versions.Any(m => string.Equals(m, previousSentName, StringComparison.OrdinalIgnoreCase)))
        {
            // The re-send keeps its old name and overwrites it. Every other version found is still
            // set aside, so only one copy of the deck remains.
            var others = versions.Where(m => !string.Equals(m, previousSentName, StringComparison.OrdinalIgnoreCase)).ToList();
            return new SendPlan(previousSentName, others, true);
        }

        // Nothing of this deck there yet: it goes in under its own name, nothing to set aside
        if (versions.Count == 0) return new SendPlan(fileName, Array.Empty<string>(), false);

        // Otherwise the next version number; the versions already there are set aside
        var top = versions.Max(VersionOf) + 1;
        // With "slides.pptx" and "slides_v3.pptx" present, top is 4 and the result is
        // "slides_v4.pptx", whatever version the incoming file's own name carries.
        var final = BaseName(fileName) + "_v" + top + Path.GetExtension(fileName);
        return new SendPlan(final, versions, false);
    }

    /// <summary>
    /// The same, for a deck whose name is fixed: no "_vN" is added. It is written under exactly
    /// <paramref name="finalName"/>, overwriting a file of that name if there is one; the deck's other
    /// versions are set aside.
    /// </summary>
    public static SendPlan PlanFixed(IEnumerable<string> existing, string finalName)
    {
        // Other versions of this deck, under a different name
        var versions = existing.Where(e => SameDeck(e, finalName) && !string.Equals(e, finalName, StringComparison.OrdinalIgnoreCase)).ToList();
        // Overwrite is true only when a name equal to finalName, ignoring case, is already there.
        // That name is left out of the versions to set aside.
        var overwrite = existing.Any(e => string.Equals(e, finalName, StringComparison.OrdinalIgnoreCase));
        return new SendPlan(finalName, versions, overwrite);
    }

    /// <summary>
    /// Same rules as <see cref="Plan"/>, for a deck that is a folder not yet zipped:
    /// how it will be named inside its .sdmdir, and which .sdmdir to set aside.
    /// </summary>
    /// <param name="previous">Same, but already WITHOUT ".sdmdir" (the deck's <c>SentName</c>).</param>
    public static SendPlan PlanFolder(IEnumerable<string> existingFolders, string folderName, string? previous)
    {
        // Folders have no extension, so ".sdmdir" is appended for planning. That makes folders
        // match only each other, never files, and lets the "_vN" number land before the suffix.
        var plan = Plan(existingFolders.Select(e => e + DirExt), folderName + DirExt, previous == null ? null : previous + DirExt);
        return new SendPlan(
            StripDir(plan.FinalName),
            plan.ToArchive.Select(StripDir).ToList(),
            plan.Overwrite);
    }

    /// <summary>
    /// <see cref="PlanFixed"/>, for a deck that is a folder not yet zipped: how it will be named inside
    /// its .sdmdir, and which of the same name to overwrite or set aside.
    /// </summary>
    public static SendPlan PlanFolderFixed(IEnumerable<string> existingFolders, string folderName)
    {
        var plan = PlanFixed(existingFolders.Select(e => e + DirExt), folderName + DirExt);
        return new SendPlan(
            StripDir(plan.FinalName),
            plan.ToArchive.Select(StripDir).ToList(),
            plan.Overwrite);
    }

    /// <summary>
    /// The suffix is removed only when present, so a name that never had it comes back unchanged.
    /// </summary>
    private static string StripDir(string n) =>
        n.EndsWith(DirExt, StringComparison.OrdinalIgnoreCase) ? n[..^DirExt.Length] : n;

    /// <summary>A path inside <paramref name="parent"/> called <paramref name="name"/>, not taken yet: "X", then "X (2)"...</summary>
    public static string UniqueDirPath(string parent, string name)
    {
        var path = Path.Combine(parent, name);
        // A file with the same name also counts as taken, since a folder cannot be created over
        // it.
        if (!Directory.Exists(path) && !File.Exists(path)) return path;
        for (var n = 2; ; n++)
        {
            // The loop has no upper bound; it ends only when a free name turns up.
            path = Path.Combine(parent, name + " (" + n + ")");
            if (!Directory.Exists(path) && !File.Exists(path)) return path;
        }
    }

    /// <summary>Path inside folder not taken yet: "file.pptx", then "file (2).pptx"...</summary>
    public static string UniquePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        if (!File.Exists(path)) return path;
        // The counter goes before the extension, so "a.pptx" becomes "a (2).pptx". Only files are
        // checked here; an existing folder of that name does not count as taken.
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var n = 2; ; n++)
        {
            path = Path.Combine(folder, stem + " (" + n + ")" + ext);
            if (!File.Exists(path)) return path;
        }
    }
}
