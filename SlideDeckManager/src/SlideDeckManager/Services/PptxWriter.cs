/*
 * Builds a PowerPoint package by hand as a zip archive. It writes the content types, the package
 * and presentation relationships, one slide master carrying the backdrop, one blank layout, a
 * fixed theme, and one slide per PictureSlide, each holding a single picture at the given EMU
 * rectangle. Relationship ids are tied across parts: the presentation's rId1 to rId5 are fixed
 * parts and slide i is rId(i+5), the master's rId3 is the backdrop picture, and each slide's rId2
 * is its own picture. Fit gives the rectangle a caller stores in a PictureSlide, and NormaliseHex
 * cleans the backdrop colour used when there is no backdrop picture. Write builds everything in a
 * ".tmp" file and moves it onto the target only after the archive is closed.
 */
using System.IO.Compression;
using System.Security;
using System.Text;

namespace SlideDeckManager.Services;

/// <summary>One full-picture slide: the picture file and where it sits on the slide, in EMU.</summary>
public sealed class PictureSlide
{
    /// <summary>
    /// Opened with File.OpenRead during Write and copied into the package uncompressed, so the file
    /// must exist and be readable when Write runs.
    /// </summary>
    public string ImagePath { get; set; } = "";
    /// <summary>"jpeg" or "png": the media part's extension and content type.</summary>
    public string Format { get; set; } = "jpeg";
    /// <summary>
    /// X and Y are the picture's top-left offset and Cx and Cy its size, all in EMU, written
    /// unchanged into the picture's xfrm; values from Fit centre the picture.
    /// </summary>
    public long X { get; set; }
    public long Y { get; set; }
    public long Cx { get; set; }
    public long Cy { get; set; }
    /// <summary>Shape name and alt text, e.g. "PDF page 3".</summary>
    public string Name { get; set; } = "";
}

/// <summary>
/// Writes a 16:9 PowerPoint file of picture slides (a PDF turned into the deck the room plays).
/// The backdrop, a picture or a colour, sits once on the slide master behind every slide.
/// </summary>
public static class PptxWriter
{
    /// <summary>
    /// At 914,400 EMU to the inch; 12192000:6858000 is exactly 16:9, and both Fit and the
    /// presentation's sldSz use these values.
    /// </summary>
    public const long SlideWidthEmu = 12192000, SlideHeightEmu = 6858000;   // 13.333 × 7.5 in

    /// <summary>
    /// Namespace declarations spliced into every PresentationML root element written below:
    /// presentation, props, master, layout and slides.
    /// </summary>
    const string Ns = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
    /// <summary>
    /// Prefix that Rels puts in front of any relationship type not already starting with "http".
    /// </summary>
    const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
    /// <summary>
    /// Shared prefix of the PresentationML content types in the Override list.
    /// </summary>
    const string Ct = "application/vnd.openxmlformats-officedocument.presentationml.";

    /// <summary>The largest rectangle of the picture's shape that fits the slide, centred.</summary>
    public static (long X, long Y, long Cx, long Cy) Fit(int width, int height)
    {
        // A missing or non-positive size gives the whole slide; Fit(0, 1080) returns (0, 0,
        // 12192000, 6858000).
        if (width <= 0 || height <= 0) return (0, 0, SlideWidthEmu, SlideHeightEmu);
        // Tries full slide width first and derives the height from the picture's ratio; for
        // 1920×1080 that is 12192000 × 1080 / 1920 = 6858000, which fits exactly.
        long cx = SlideWidthEmu, cy = (long)Math.Round((double)SlideWidthEmu * height / width);
        // Too tall for the slide, so the height is capped and the width derived instead; for
        // 1440×1080, cy would be 9144000 > 6858000, so cy = 6858000 and cx = 6858000 × 1440 / 1080
        // = 9144000.
        if (cy > SlideHeightEmu) { cy = SlideHeightEmu; cx = (long)Math.Round((double)SlideHeightEmu * width / height); }
        // Splits the spare space equally on both sides; for 1440×1080, x = (12192000 − 9144000) /
        // 2 = 1524000 and y = 0. Integer division drops a half EMU when the spare space is odd.
        return ((SlideWidthEmu - cx) / 2, (SlideHeightEmu - cy) / 2, cx, cy);
    }

    /// <summary>"#1a2b3c" gives "1A2B3C"; anything that isn't a six-digit hex colour gives null.</summary>
    public static string? NormaliseHex(string? colour)
    {
        // Null, empty and whitespace all become "", which fails the length check and gives null.
        var c = colour?.Trim() ?? "";
        // Removes only one leading '#'; "##1a2b3c" still has seven characters and gives null.
        if (c.StartsWith('#')) c = c[1..];
        // Uri.IsHexDigit accepts 0–9 and either case of a–f, so " #1a2b3c " becomes "1A2B3C",
        // while "#12345" (five digits) and "red" both give null.
        return c.Length == 6 && c.All(Uri.IsHexDigit) ? c.ToUpperInvariant() : null;
    }

    public static void Write(string path, IReadOnlyList<PictureSlide> slides, string title, byte[]? backdrop, string backdropColour)
    {
        // Checked before any file is created, so an empty list leaves both the target and the
        // temporary path untouched.
        if (slides.Count == 0) throw new ArgumentException("A deck needs at least one slide.", nameof(slides));
        // bgExt stays null when there is no backdrop picture. A backdrop starting with these four
        // bytes is labelled png, and any other bytes are labelled jpeg without further checks. The
        // same extension is used for the media part name and its relationship target.
        string? bgExt = backdrop is null ? null : backdrop is [0x89, 0x50, 0x4E, 0x47, ..] ? "png" : "jpeg";
        var tmp = path + ".tmp";
        // File.Create replaces any leftover .tmp file. Disposing the archive at the end of this
        // block writes the zip's central directory, which must happen before the move.
        using (var zip = new ZipArchive(File.Create(tmp), ZipArchiveMode.Create))
        {
            // Writes one compressed XML part as UTF-8 without a byte-order mark, behind the XML
            // declaration every part carries.
            void Text(string name, string xml)
            {
                using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
            }
            // Stores a picture without recompressing it. The caller still owns the source stream,
            // and Media does not dispose it.
            void Media(string name, Stream source)
            {
                using var s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                source.CopyTo(s);
            }
            // Builds a relationships part. A type given as a full URI is kept as it is, and a
            // short one such as "slide" is prefixed with Rel. Ids and targets are inserted without
            // escaping.
            string Rels(params (string Id, string Type, string Target)[] rels) =>
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(rels.Select(r => $"<Relationship Id=\"{r.Id}\" Type=\"{(r.Type.StartsWith("http") ? r.Type : Rel + r.Type)}\" Target=\"{r.Target}\"/>"))
                + "</Relationships>";

            // Slide numbers 1..Count, reused for the part names, the sldId values and the
            // presentation's rIds, so the same i ties them all together.
            var n = Enumerable.Range(1, slides.Count).ToList();
            // The jpeg and png Defaults cover every media part, so pictures need no Override. Each
            // slide needs its own Override, added here for every i in n.
            Text("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/><Default Extension=\"png\" ContentType=\"image/png\"/>"
                + $"<Override PartName=\"/ppt/presentation.xml\" ContentType=\"{Ct}presentation.main+xml\"/>"
                + $"<Override PartName=\"/ppt/slideMasters/slideMaster1.xml\" ContentType=\"{Ct}slideMaster+xml\"/>"
                + $"<Override PartName=\"/ppt/slideLayouts/slideLayout1.xml\" ContentType=\"{Ct}slideLayout+xml\"/>"
                + string.Concat(n.Select(i => $"<Override PartName=\"/ppt/slides/slide{i}.xml\" ContentType=\"{Ct}slide+xml\"/>"))
                + "<Override PartName=\"/ppt/theme/theme1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.theme+xml\"/>"
                + $"<Override PartName=\"/ppt/presProps.xml\" ContentType=\"{Ct}presProps+xml\"/><Override PartName=\"/ppt/viewProps.xml\" ContentType=\"{Ct}viewProps+xml\"/>"
                + $"<Override PartName=\"/ppt/tableStyles.xml\" ContentType=\"{Ct}tableStyles+xml\"/>"
                + "<Override PartName=\"/docProps/core.xml\" ContentType=\"application/vnd.openxmlformats-package.core-properties+xml\"/>"
                + "<Override PartName=\"/docProps/app.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.extended-properties+xml\"/></Types>");
            // The package root: rId1 marks the presentation as the main document, and the property
            // parts follow.
            Text("_rels/.rels", Rels(("rId1", "officeDocument", "ppt/presentation.xml"),
                ("rId2", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "docProps/core.xml"),
                ("rId3", "extended-properties", "docProps/app.xml")));
            // The title is escaped with SecurityElement.Escape so quotes, ampersands and angle
            // brackets can't break the XML.
            Text("docProps/core.xml", "<cp:coreProperties xmlns:cp=\"http://schemas.openxmlformats.org/package/2006/metadata/core-properties\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">"
                + $"<dc:title>{SecurityElement.Escape(title)}</dc:title></cp:coreProperties>");
            Text("docProps/app.xml", "<Properties xmlns=\"http://schemas.openxmlformats.org/officeDocument/2006/extended-properties\">"
                + $"<Application>Slide Deck Manager</Application><Slides>{slides.Count}</Slides></Properties>");

            // Slide ids start at 256 (255 + i). Slide i points at rId(i + 5), which must match the
            // list written into presentation.xml.rels on the next call.
            Text("ppt/presentation.xml", $"<p:presentation {Ns}><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>"
                + "<p:sldIdLst>" + string.Concat(n.Select(i => $"<p:sldId id=\"{255 + i}\" r:id=\"rId{i + 5}\"/>")) + "</p:sldIdLst>"
                + $"<p:sldSz cx=\"{SlideWidthEmu}\" cy=\"{SlideHeightEmu}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/><p:defaultTextStyle/></p:presentation>");
            Text("ppt/_rels/presentation.xml.rels", Rels(new[] { ("rId1", "slideMaster", "slideMasters/slideMaster1.xml"),
                ("rId2", "theme", "theme/theme1.xml"), ("rId3", "presProps", "presProps.xml"), ("rId4", "viewProps", "viewProps.xml"),
                ("rId5", "tableStyles", "tableStyles.xml") }.Concat(n.Select(i => ($"rId{i + 5}", "slide", $"slides/slide{i}.xml"))).ToArray()));
            Text("ppt/presProps.xml", $"<p:presentationPr {Ns}/>");
            Text("ppt/viewProps.xml", $"<p:viewPr {Ns}/>");
            Text("ppt/tableStyles.xml", "<a:tblStyleLst xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" def=\"{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}\"/>");

            // A group tree with no shapes, shared by the master and the layout so only the slide
            // pictures appear.
            const string emptyTree = "<p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree>";
            // A backdrop picture is stretched over the whole master through rId3. Otherwise the
            // master gets a solid fill, and an unusable colour such as "#fff" or "" falls back to
            // "000000".
            var background = bgExt != null
                ? "<p:bg><p:bgPr><a:blipFill><a:blip r:embed=\"rId3\"/><a:stretch><a:fillRect/></a:stretch></a:blipFill><a:effectLst/></p:bgPr></p:bg>"
                : $"<p:bg><p:bgPr><a:solidFill><a:srgbClr val=\"{NormaliseHex(backdropColour) ?? "000000"}\"/></a:solidFill><a:effectLst/></p:bgPr></p:bg>";
            Text("ppt/slideMasters/slideMaster1.xml", $"<p:sldMaster {Ns}><p:cSld>{background}{emptyTree}</p:cSld>"
                + "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
                + "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");
            Text("ppt/slideMasters/_rels/slideMaster1.xml.rels", Rels(new[] { ("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"),
                ("rId2", "theme", "../theme/theme1.xml") }.Concat(bgExt != null ? [("rId3", "image", $"../media/backdrop.{bgExt}")] : []).ToArray()));
            // Written under the same backdrop.{bgExt} name the master's relationship targets.
            if (backdrop != null) Media($"ppt/media/backdrop.{bgExt}", new MemoryStream(backdrop));
            Text("ppt/slideLayouts/slideLayout1.xml", $"<p:sldLayout {Ns} type=\"blank\" preserve=\"1\"><p:cSld name=\"Blank\">{emptyTree}</p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
            Text("ppt/slideLayouts/_rels/slideLayout1.xml.rels", Rels(("rId1", "slideMaster", "../slideMasters/slideMaster1.xml")));
            Text("ppt/theme/theme1.xml", Theme);

            // One slide part, relationship part and media part per entry, written in list order.
            foreach (var i in n)
            {
                var s = slides[i - 1];
                // Escaped once and used for both the shape name and the alt text (descr).
                var name = SecurityElement.Escape(s.Name);
                // The picture is shape id 2 (the tree itself is 1). Its aspect is locked and it is
                // stretched to fill the xfrm rectangle from the PictureSlide.
                Text($"ppt/slides/slide{i}.xml", $"<p:sld {Ns}><p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>"
                    + $"<p:pic><p:nvPicPr><p:cNvPr id=\"2\" name=\"{name}\" descr=\"{name}\"/><p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>"
                    + "<p:blipFill><a:blip r:embed=\"rId2\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>"
                    + $"<p:spPr><a:xfrm><a:off x=\"{s.X}\" y=\"{s.Y}\"/><a:ext cx=\"{s.Cx}\" cy=\"{s.Cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>"
                    + "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
                Text($"ppt/slides/_rels/slide{i}.xml.rels", Rels(("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"), ("rId2", "image", $"../media/image{i}.{s.Format}")));
                // Opened for each slide and disposed at the end of the iteration. A missing file
                // throws here, before the move, so the target keeps its old content.
                using var picture = File.OpenRead(s.ImagePath);
                Media($"ppt/media/image{i}.{s.Format}", picture);
            }
        }
        // Replaces any existing file at path only now, when the archive is complete and closed.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Repeats one style entry three times inside the named list element, since each format-scheme
    /// list below is filled with three copies of the same entry.
    /// </summary>
    static string Scheme(string tag, string fill) => $"<a:{tag}>{fill}{fill}{fill}</a:{tag}>";

    /// <summary>
    /// A fixed theme: Office-style colour and font schemes, and format lists built by Scheme. It is
    /// the same for every deck.
    /// </summary>
    static readonly string Theme = "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Office Theme\"><a:themeElements>"
        + "<a:clrScheme name=\"Office\"><a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1><a:dk2><a:srgbClr val=\"44546A\"/></a:dk2><a:lt2><a:srgbClr val=\"E7E6E6\"/></a:lt2>"
        + "<a:accent1><a:srgbClr val=\"4472C4\"/></a:accent1><a:accent2><a:srgbClr val=\"ED7D31\"/></a:accent2><a:accent3><a:srgbClr val=\"A5A5A5\"/></a:accent3><a:accent4><a:srgbClr val=\"FFC000\"/></a:accent4>"
        + "<a:accent5><a:srgbClr val=\"5B9BD5\"/></a:accent5><a:accent6><a:srgbClr val=\"70AD47\"/></a:accent6><a:hlink><a:srgbClr val=\"0563C1\"/></a:hlink><a:folHlink><a:srgbClr val=\"954F72\"/></a:folHlink></a:clrScheme>"
        + "<a:fontScheme name=\"Office\"><a:majorFont><a:latin typeface=\"Calibri Light\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont><a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme>"
        + "<a:fmtScheme name=\"Office\">" + Scheme("fillStyleLst", "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>")
        + Scheme("lnStyleLst", "<a:ln w=\"6350\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>")
        + Scheme("effectStyleLst", "<a:effectStyle><a:effectLst/></a:effectStyle>")
        + Scheme("bgFillStyleLst", "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>")
        + "</a:fmtScheme></a:themeElements></a:theme>";
}
