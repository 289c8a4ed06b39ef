/*
 * Inspect opens the package as a zip and reads presentation.xml and its relationships to find the
 * slide parts in show order. It then walks each slide's relationships, sorting video and sound
 * into linked (external) and embedded media and noting hidden slides. It also gathers Latin
 * typefaces from slides, layouts, masters and themes, and reads the embedded-font list and whether
 * there are macros. Relations turns relative targets into part names, so Xml can open them
 * straight from the zip.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace SlideDeckManager.Services;

/// <summary>What a PowerPoint file holds that matters in the room. Slide numbers are 1-based, in show order.</summary>
public sealed class PptxReport
{
    /// <summary>
    /// Width over height from sldSz, or 0 when the height is missing; cx 12192000 and cy 6858000
    /// give about 1.778.
    /// </summary>
    public double AspectRatio { get; init; }
    public int SlideCount { get; init; }
    /// <summary>
    /// Each entry appears once per slide, kind and target; Kind is "video" or "sound".
    /// </summary>
    public List<(int Slide, string Kind, string Target)> LinkedMedia { get; init; } = new();
    /// <summary>Embedded media, e.g. "2 videos, 1 sound (slides 3, 7)"; "" when there is none.</summary>
    public string MediaSummary { get; init; } = "";
    /// <summary>
    /// Distinct and sorted ignoring case; theme placeholders such as "+mn-lt" are left out.
    /// </summary>
    public List<string> Fonts { get; init; } = new();
    public HashSet<string> EmbeddedFonts { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public bool HasMacros { get; init; }
    public List<int> HiddenSlides { get; init; } = new();
}

/// <summary>
/// Reads a .pptx (or .ppsx/.pptm…) package's XML parts without opening any media, so it is quick
/// enough for the UI thread. A file that isn't a valid package throws InvalidDataException.
/// </summary>
public static class PptxInspector
{
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static PptxReport Inspect(string path)
    {
        // ReadWrite sharing lets the file be read while another program still has it open for
        // writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        try
        {
            var pres = Xml(zip, "ppt/presentation.xml") ?? throw new InvalidDataException("There is no presentation in the file.");
            var presRels = Relations(zip, "ppt/presentation.xml");
            var size = pres.Root!.Element(P + "sldSz");
            // A missing size leaves both at 0, which makes AspectRatio 0.
            double cx = (double?)size?.Attribute("cx") ?? 0, cy = (double?)size?.Attribute("cy") ?? 0;

            // A slide id with no matching relationship yields the default tuple, whose Part is
            // null. That slide still counts in SlideCount but is skipped in the loop below.
            var slides = pres.Root.Element(P + "sldIdLst")?.Elements(P + "sldId")
                .Select(s => presRels.FirstOrDefault(r => r.Id == (string?)s.Attribute(R + "id")).Part)
                .ToList() ?? new();
            var linked = new List<(int, string, string)>();
            // Keyed by part name, so a media file used on several slides is counted once, under
            // the first slide that uses it.
            var embedded = new Dictionary<string, (string Kind, int Slide)>(StringComparer.OrdinalIgnoreCase);
            var hidden = new List<int>();
            for (int i = 0; i < slides.Count; i++)
            {
                if (slides[i] is not { } part) continue;
                var show = (string?)Xml(zip, part)?.Root?.Attribute("show");
                // A slide is hidden only when its root's show attribute is "0" or "false"; with no
                // attribute the slide is shown.
                if (show is "0" or "false") hidden.Add(i + 1);
                foreach (var rel in Relations(zip, part))
                {
                    // The specific video and audio relationship types decide the kind directly.
                    // The generic 2007 media type falls back on the target's extension: one listed
                    // in PreviewService.VideoExt is a video, and any other counts as sound.
                    var kind = rel.Type.EndsWith("/video") ? "video" : rel.Type.EndsWith("/audio") ? "sound"
                        : rel.Type.EndsWith("/2007/relationships/media")
                            ? (PreviewService.VideoExt.Contains(Path.GetExtension(TargetFileName(rel.Target)).ToLowerInvariant()) ? "video" : "sound")
                            : null;
                    if (kind == null) continue;
                    // External targets stay as written; embedded ones are keyed by their resolved
                    // part name.
                    if (rel.External) { if (!linked.Contains((i + 1, kind, rel.Target))) linked.Add((i + 1, kind, rel.Target)); }
                    else embedded.TryAdd(rel.Part, (kind, i + 1));
                }
            }

            // Only .xml entries under those four folders are read, each one through a full XML
            // load.
            var fonts = zip.Entries.Where(e => e.FullName.EndsWith(".xml") && (e.FullName.StartsWith("ppt/slides/")
                    || e.FullName.StartsWith("ppt/slideLayouts/") || e.FullName.StartsWith("ppt/slideMasters/") || e.FullName.StartsWith("ppt/theme/")))
                .SelectMany(e => Xml(zip, e.FullName)!.Descendants(A + "latin").Select(l => (string?)l.Attribute("typeface") ?? ""))
                .Where(f => f.Length > 0 && !f.StartsWith('+'))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();

            return new PptxReport
            {
                AspectRatio = cy > 0 ? cx / cy : 0,
                SlideCount = slides.Count,
                LinkedMedia = linked,
                MediaSummary = Summary(embedded.Values.ToList()),
                Fonts = fonts,
                EmbeddedFonts = new(pres.Root.Element(P + "embeddedFontLst")?.Elements(P + "embeddedFont")
                    .Select(f => (string?)f.Element(P + "font")?.Attribute("typeface") ?? "") ?? [], StringComparer.OrdinalIgnoreCase),
                HasMacros = zip.GetEntry("ppt/vbaProject.bin") != null || presRels.Any(r => r.Type.EndsWith("/vbaProject")),
                HiddenSlides = hidden,
            };
        }
        catch (XmlException e) { throw new InvalidDataException(e.Message, e); }
    }

    /// <summary>"2 videos, 1 sound (slides 3, 7)"</summary>
    static string Summary(List<(string Kind, int Slide)> media)
    {
        if (media.Count == 0) return "";
        // Anything that isn't a video is counted as a sound.
        int videos = media.Count(m => m.Kind == "video"), sounds = media.Count - videos;
        var parts = new List<string>();
        if (videos > 0) parts.Add($"{videos} video{(videos > 1 ? "s" : "")}");
        if (sounds > 0) parts.Add($"{sounds} sound{(sounds > 1 ? "s" : "")}");
        // One sound on slide 2 gives "1 sound (slide 2)"; each slide is listed once, in ascending
        // order.
        var on = media.Select(m => m.Slide).Distinct().Order().ToList();
        return $"{string.Join(", ", parts)} (slide{(on.Count > 1 ? "s" : "")} {string.Join(", ", on)})";
    }

    /// <summary>The file a link points at: "file:///C:/Talks/clip%201.mp4" gives "clip 1.mp4".</summary>
    public static string TargetFileName(string target)
    {
        var t = target;
        if (t.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) t = t[5..];
        t = t.Split('?', '#')[0];
        // If unescaping throws, the text is kept escaped.
        try { t = Uri.UnescapeDataString(t); } catch { }
        var name = t[(t.LastIndexOfAny(['/', '\\']) + 1)..];
        // A target that ends in a slash has no name, so the whole target is returned.
        return name.Length > 0 ? name : target;
    }

    static XDocument? Xml(ZipArchive zip, string part)
    {
        var entry = zip.GetEntry(part);
        // A missing part gives null, which callers read as "not there".
        if (entry == null) return null;
        using var s = entry.Open();
        return XDocument.Load(s);
    }

    /// <summary>A part's relationships, with internal targets resolved to part names.</summary>
    static List<(string Id, string Type, string Target, string Part, bool External)> Relations(ZipArchive zip, string part)
    {
        var folder = Path.GetDirectoryName(part)!.Replace('\\', '/');
        // "ppt/slides/slide1.xml" reads "ppt/slides/_rels/slide1.xml.rels"; a part with no .rels
        // gives an empty list.
        var rels = Xml(zip, $"{folder}/_rels/{Path.GetFileName(part)}.rels");
        return rels?.Root?.Elements(Rels + "Relationship").Select(r =>
        {
            var target = (string?)r.Attribute("Target") ?? "";
            bool external = (string?)r.Attribute("TargetMode") == "External";
            var segments = new List<string>();
            // With folder "ppt/slides", "../media/m1.mp4" resolves to "ppt/media/m1.mp4". A target
            // starting with '/' is taken from the package root, and a ".." already at the root is
            // dropped.
            foreach (var s in ((target.StartsWith('/') ? "" : folder + "/") + target).Split('/'))
                if (s == "..") { if (segments.Count > 0) segments.RemoveAt(segments.Count - 1); }
                else if (s is not ("" or ".")) segments.Add(s);
            var resolved = external ? target : string.Join("/", segments);
            return ((string?)r.Attribute("Id") ?? "", (string?)r.Attribute("Type") ?? "", target, resolved, external);
        }).ToList() ?? new();
    }
}
