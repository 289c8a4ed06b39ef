using Sdm.Shared;
using SkiaSharp;
using SlideDeckManager.Models;
using SlideDeckManager.Platform;
using System.Collections.Concurrent;

namespace SlideDeckManager.Services;

/// <summary>
/// Makes previews. Runs on one background thread: PowerPoint COM must not be
/// called from our UI thread, and it has to be one STA thread for the whole
/// session or COM will not cooperate. Results are marshalled back to the UI
/// thread before anything is stored.
/// </summary>
public sealed class PreviewService : IDisposable
{
    public static readonly string[] PowerPointExt = { ".pptx", ".ppsx", ".pptm", ".ppsm", ".potx", ".ppt", ".pps" };
    public static readonly string[] ZipPowerPointExt = { ".pptx", ".ppsx", ".pptm", ".ppsm", ".potx" };
    public static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };
    public static readonly string[] VideoExt = { ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".mpg", ".mpeg" };

    public const int SlideImageWidth = 1920;
    public const int SlideImageHeight = 1080;

    private readonly BlockingCollection<object> _queue = new();   // a Deck, or a SlideImagesJob
    private readonly Thread _worker;
    private readonly Func<AppConfig> _config;
    private readonly Action<Deck, PreviewResult> _done;
    private HashSet<string>? _installedFonts;

    /// <summary>Queue a deck. Safe to call from the UI thread.</summary>
    public void Enqueue(Deck deck) => _queue.Add(deck);

    private static IPlatform Os => IPlatform.Current;

    /// <summary>Where a deck's 1920×1080 slide pictures are kept, beside the deck.</summary>
    public static string SlideImagesFolder(Deck deck) =>
        Path.Combine(Path.GetDirectoryName(deck.LibraryPath)!, "slides-1920x1080");

    /// <summary>
    /// The deck as named 1920×1080 slide pictures, rendering now if needed.
    /// Goes through the worker thread, so PowerPoint COM stays on its own thread.
    /// </summary>
    public async Task<string> RenderSlideImagesAsync(Deck deck)
    {
        var folder = SlideImagesFolder(deck);
        var marker = Path.Combine(folder, CompleteMarker);
        // The cache is reused only when the marker exists, at least one Slide_ picture is present,
        // and the marker's first line matches the current backdrop stamp. A change of backdrop
        // therefore forces a re-render.
        if (File.Exists(marker) && Directory.GetFiles(folder, "Slide_*.png").Length > 0
            && File.ReadLines(marker).FirstOrDefault() == "backdrop:" + _config().BackdropStamp)
            return folder;
        var job = new SlideImagesJob { Deck = deck, Folder = folder };
        _queue.Add(job);
        await job.Done.Task;
        return folder;
    }

    /// <summary>Drop a deck's rendered slide pictures, so the next send makes new ones with the current settings.</summary>
    public static void ClearSlideImages(Deck deck)
    {
        try
        {
            var folder = SlideImagesFolder(deck);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch { }
    }

    /// <summary>
    /// This is never null in practice, since it only tests whether PresentationApp is present.
    /// </summary>
    public bool? PowerPointInstalled => Os.PresentationApp is not null;

    public PreviewService(Func<AppConfig> config, Action<Deck, PreviewResult> done)
    {
        _config = config;
        _done = done;
        _worker = new Thread(Work) { IsBackground = true, Name = "Previews" };
        if (OperatingSystem.IsWindows()) _worker.SetApartmentState(ApartmentState.STA);
        _worker.Start();
    }

    public static string KindFor(string fileName)
    {
        string e = Path.GetExtension(fileName).ToLowerInvariant();
        if (PowerPointExt.Contains(e)) return "pptx";
        if (e == ".pdf") return "pdf";
        if (ImageExt.Contains(e)) return "image";
        if (VideoExt.Contains(e)) return "video";
        if (e == ".key") return "keynote";
        return "other";
    }

    public static string PreviewFolder(string library, string deckId) => Path.Combine(library, "previews", deckId);

    /// <summary>
    /// The pictures to show for a deck, in order: for images the deck file itself,
    /// otherwise the thumbnails already made, in name order.
    /// </summary>
    public static List<string> PreviewFiles(string library, Deck deck)
    {
        if (deck.Kind == "image" && File.Exists(deck.LibraryPath)) return new List<string> { deck.LibraryPath };
        string dir = PreviewFolder(library, deck.Id);
        if (!Directory.Exists(dir)) return new List<string>();
        // slide_001 … slide_012 already sort correctly.
        return Directory.GetFiles(dir, "slide_*").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    const string CompleteMarker = "_complete.txt";

    private void Work()
    {
        foreach (var item in _queue.GetConsumingEnumerable())
        {
            // This only comes from Dispose. Nothing else puts null on the queue.
            if (item is null)                                 // shutdown: close PowerPoint
            {
                try { Os.ShutdownPresentationApp(); } catch { }
                return;
            }
            var cfg = _config();
            // The backdrop is applied again for every item, so a settings change takes effect from
            // the next job.
            Imaging.SetBackdrop(cfg.BackdropIfPresent, cfg.BackdropColourHex);
            if (item is SlideImagesJob sip)
            {
                try { sip.Done.SetResult(MakeSlideImages(sip.Deck, sip.Folder)); }
                catch (Exception e) { sip.Done.SetException(e); }
                continue;
            }
            var deck = (Deck)item;
            // PreviewState is a UI-bound property, so it is only set through Ui.Invoke.
            Ui.Invoke.Invoke(() => deck.PreviewState = "Working");
            PreviewResult result;
            try { result = Process(deck); }
            catch (Exception e) { result = new PreviewResult { State = "Preview failed: " + e.Message }; }
            // A deck might have been removed while we were working; _done checks.
            Ui.Invoke.Invoke(() => _done(deck, result));
        }
    }

    private PreviewResult Process(Deck deck)
    {
        var cfg = _config();
        var result = new PreviewResult();
        string folder = PreviewFolder(cfg.LibraryFolder, deck.Id);
        // The folder is wiped first so slide_ files from an earlier, longer run can't appear in
        // PreviewFiles.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);

        if (deck.SizeBytes > cfg.LargeFileMb * 1024L * 1024L)
            result.Warnings.Add("Large file (" + Protocol.FormatBytes(deck.SizeBytes) + "). It will take longer to send and open.");

        // Preview the deck the room will play: when the file was converted, that's
        // the PowerPoint version, so check that.
        string ext = Path.GetExtension(deck.FileName).ToLowerInvariant();
        switch (deck.Kind)
        {
            case "pptx":
                PowerPoint(deck.LibraryPath, folder, ext, result);
                break;
            case "pdf":
                PdfToPowerPoint(deck, folder, cfg.PdfSlideWidth, result, cfg.BackdropIfPresent is { } backdrop ? File.ReadAllBytes(backdrop) : null, cfg.BackdropColourHex);
                break;
            case "image":
                Image(deck, result);
                break;
            case "video":
                Video(deck, folder, result);
                break;
            case "keynote":
                string? converted = deck.ConvertedPath;
                if (converted is not null && File.Exists(converted))
                {
                    PowerPoint(converted, folder, ".pptx", result);
                    result.Warnings.Add("Converted from Keynote: check fonts, builds and transitions, and any video against the original before sending. Keynote-only effects become the nearest PowerPoint equivalent or are dropped.");
                }
                else if (deck.AddedInRoom && Os.KeynoteAvailable)
                {
                    // A .key file typed or dropped straight into the room folder,
                    // past this app: Keynote is here, so make the previews ourselves
                    // rather than waiting for a conversion that isn't coming.
                    KeynotePreview(deck.LibraryPath, folder, result);
                    result.Info = "Keynote file added in the room · " + Describe(result, "slides");
                }
                else if (deck.AddedInRoom)
                {
                    result.State = "Keynote file added in the room: it stays a Keynote file and can't be previewed here.";
                    result.Info = "Keynote";
                }
                else
                {
                    // A recorded conversion failure is kept rather than replaced with the waiting
                    // message.
                    result.State = deck.PreviewState.StartsWith(KeynoteService.FailedPrefix)
                        ? deck.PreviewState
                        : KeynoteService.NoConverterState;
                    result.Info = "Keynote (waiting to be converted to PowerPoint)";
                }
                break;
            default:
                result.State = "No preview for this type of file. Use Open file to check it.";
                break;
        }
        return result;
    }

    private void PowerPoint(string path, string dir, string ext, PreviewResult r)
    {
        // Only zip-based formats are inspected, so .ppt and .pps get thumbnails but no font, media
        // or macro checks.
        if (ZipPowerPointExt.Contains(ext))
        {
            try
            {
                var report = PptxInspector.Inspect(path);
                r.Aspect = report.AspectRatio;
                r.SlideCount = report.SlideCount;
                foreach (var (slide, kind, target) in report.LinkedMedia)
                    r.Warnings.Add($"Linked {kind} '{PptxInspector.TargetFileName(target)}' on slide {slide} isn't inside the deck and won't play on the room PC.");
                r.Media = report.MediaSummary;

                // A deck whose text uses a font neither we nor the room PC have
                // and doesn't carry still shows, but not how it was meant to look.
                var installed = _installedFonts ??= Imaging.InstalledFonts();
                // The installed-font set is built once and kept for the service's lifetime. It is
                // only read on this worker thread. A font counts as missing only when it is
                // neither embedded nor installed.
                var missing = report.Fonts.Where(f => !report.EmbeddedFonts.Contains(f) && !installed.Contains(f)).ToList();
                if (missing.Count > 0)
                    r.Warnings.Add($"Font{(missing.Count > 1 ? "s" : "")} not installed here and not embedded: {string.Join(", ", missing)}. Text may look different on the room PC.");

                if (report.HasMacros)
                    r.Warnings.Add("Contains macros. PowerPoint on the room PC may block them.");
                // This warning is only given off Windows.
                if (report.HiddenSlides.Count > 0 && !OperatingSystem.IsWindows())
                    r.Warnings.Add($"Hidden slide{(report.HiddenSlides.Count > 1 ? "s" : "")} {string.Join(", ", report.HiddenSlides)} won't show in the slideshow.");
            }
            catch (InvalidDataException)
            {
                r.Warnings.Add("The file isn't a valid PowerPoint file (it may be damaged or password protected).");
            }
        }
        // Without PowerPoint the other checks still ran, but no slides can be drawn.
        if (Os.PresentationApp is null)
        {
            r.State = $"PowerPoint isn't installed on {Os.ThisComputer}, so slides can't be shown. The other checks still ran — use Open file to view it.";
            r.Info = Describe(r, "slides");
            return;
        }
        try
        {
            Os.MakePreviews(path, dir, r);
        }
        catch (Exception ex)
        {
            r.State = $"{Os.PresentationApp} couldn't open this file to make thumbnails: {ex.Message}";
            r.Warnings.Add($"{Os.PresentationApp} couldn't open this file. It may be password protected, damaged, or need repairing.");
        }
        r.Info = Describe(r, "slides");
    }

    /// <summary>
    /// A file the Keynote converter didn't reach (dropped straight into the room
    /// folder, say): Keynote exports it and we take its first pages.
    /// </summary>
    private static void KeynotePreview(string keyPath, string dir, PreviewResult r)
    {
        // The intermediate PDF sits in the preview folder and is deleted in the finally block on
        // both success and failure.
        string pdf = Path.Combine(dir, "_render.pdf");
        try
        {
            Os.KeynoteExport(keyPath, pdf, true);
            (int count, double aspect) = Imaging.RenderPdfPages(pdf, dir, limit: 400);
            r.SlideCount = count;
            r.Aspect = aspect;
        }
        catch (Exception e)
        {
            r.State = "Keynote couldn't make previews of this file: " + e.Message;
        }
        finally { try { File.Delete(pdf); } catch { } }
    }

    /// <summary>
    /// Render each PDF page and put it on a 16:9 pptx slide. The pptx is the
    /// thing that actually gets sent, so the room computer needs Acrobat for
    /// nothing. Pages that aren't 16:9 are fitted with black borders, since a
    /// deck picks one size for every page.
    /// </summary>
    private static void PdfToPowerPoint(Deck deck, string dir, int slideWidth, PreviewResult r, byte[]? backdrop, string backdropColour)
    {
        // The width is kept within 1280–3840, and the height follows at 16:9. For example, 1920
        // gives 1080, and 1000 is raised to 1280, giving 720.
        slideWidth = Math.Clamp(slideWidth, 1280, 3840);
        int slideHeight = slideWidth * 9 / 16;
        string work = Path.Combine(dir, "_convert");
        try
        {
            if (Directory.Exists(work)) Directory.Delete(work, recursive: true);
            Directory.CreateDirectory(work);

            using var pdf = PdfDoc.Open(deck.LibraryPath);
            int pageCount = pdf.PageCount;
            if (pageCount == 0) throw new InvalidOperationException("The PDF has no pages.");
            // At most 500 pages are converted, and the warning further down reports the rest.
            int convert = Math.Min(pageCount, 500);

            var pages = new List<PictureSlide>();
            var nonStandard = new List<int>();
            var aspects = new List<double>();
            for (int i = 0; i < convert; i++)
            {
                (double pw, double ph) = pdf.PageSize(i);
                // A page reported with zero height is treated as 16:9, which avoids a division by
                // zero and an odd-size warning.
                double aspect = ph > 0 ? pw / ph : 16.0 / 9.0;
                aspects.Add(aspect);
                // This is a relative tolerance of 2% around 16:9 (1.778). 4:3 (1.333) is 25% off
                // and 16:10 (1.6) is 10% off, so both count as non-standard. Page numbers are
                // stored 1-based.
                if (Math.Abs(aspect - 16.0 / 9.0) / (16.0 / 9.0) > 0.02) nonStandard.Add(i + 1);

                var (rw, rh) = Imaging.Fit(aspect, slideWidth, slideHeight);
                using var bitmap = pdf.Render(i, rw, rh);
                string jpegPath = Path.Combine(work, $"page_{i + 1:000}.jpeg");
                Imaging.SaveJpeg(bitmap, jpegPath, quality: 92);
                var (x, y, cx, cy) = PptxWriter.Fit(bitmap.Width, bitmap.Height);
                pages.Add(new PictureSlide { ImagePath = jpegPath, Format = "jpeg", X = x, Y = y, Cx = cx, Cy = cy, Name = $"PDF page {i + 1}" });

                // And a thumbnail for the preview window.
                Imaging.SaveOnCanvas(bitmap, Path.Combine(dir, $"slide_{i + 1:000}.png"), Imaging.PreviewWidth, Imaging.PreviewHeight);
            }

            // The pptx goes beside the library copy with the same base name, so converting again
            // overwrites it.
            string pptxPath = Path.Combine(Path.GetDirectoryName(deck.LibraryPath)!, Path.GetFileNameWithoutExtension(deck.FileName) + ".pptx");
            PptxWriter.Write(pptxPath, pages, Path.GetFileNameWithoutExtension(deck.FileName), backdrop, backdropColour);

            r.ConvertedPath = pptxPath;
            r.SlideCount = convert;
            r.Aspect = 16.0 / 9.0;
            if (pageCount > 500) r.Warnings.Add($"The PDF has {pageCount} pages; only the first {convert} were converted.");
            // When every page is off-size, the warning lists the distinct ratios. Otherwise it
            // lists the odd pages as ranges.
            if (nonStandard.Count == convert)
            {
                var seen = aspects.Select(Deck.RatioText).Distinct().ToList();
                r.Warnings.Add($"The PDF isn't 16:9 (pages are {string.Join(" / ", seen)}). Each page has been fitted onto a 16:9 slide with {(backdrop is not null ? "a backdrop" : "black borders")}.");
            }
            else if (nonStandard.Count > 0)
                r.Warnings.Add($"{nonStandard.Count} of {convert} PDF pages aren't 16:9 (page{(nonStandard.Count > 1 ? "s" : "")} {Ranges(nonStandard)}). They've been fitted onto 16:9 slides with {(backdrop is not null ? "a backdrop" : "black borders")}.");
            r.Info = $"{pageCount} page{(pageCount == 1 ? "" : "s")} → 16:9 PowerPoint";
        }
        catch (Exception e)
        {
            // ConvertedPath is cleared so a partly written conversion is never treated as the deck
            // to send.
            r.ConvertedPath = null;
            r.State = "Couldn't convert this PDF to PowerPoint: " + e.Message;
            if (Environment.GetEnvironmentVariable("SDM_DEBUG") == "1") Console.Error.WriteLine(e);
            r.Warnings.Add("The PDF couldn't be converted to PowerPoint, so it can't be sent. It may be password protected or damaged.");
        }
        finally
        {
            // The working JPEGs are removed whether the conversion succeeded or failed.
            // PptxWriter.Write has already run by then.
            try { if (Directory.Exists(work)) Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>"2, 7, 9–12, 14"</summary>
    public static string Ranges(IReadOnlyList<int> n)
    {
        var parts = new List<string>();
        for (int i = 0; i < n.Count; i++)
        {
            int start = n[i];
            while (i + 1 < n.Count && n[i + 1] == n[i] + 1) i++;
            parts.Add(start == n[i] ? $"{start}" : $"{start}–{n[i]}");
        }
        return parts.Count > 8 ? string.Join(", ", parts.Take(8)) + ", …" : string.Join(", ", parts);
    }

    /// <summary>
    /// The deck rendered to named pictures at the room's slide size: a numbered
    /// picture per slide at 1920×1080. PDFs are rendered directly; PowerPoint
    /// decks (and converted Keynote decks) are exported through PowerPoint.
    /// </summary>
    private int MakeSlideImages(Deck deck, string folder)
    {
        // Old pictures are removed first, so a deck that now has fewer slides leaves no extra
        // Slide_ files behind.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);
        int count;
        if (deck.Kind == "pdf")
        {
            count = Imaging.RenderPdfToCanvas(deck.LibraryPath, folder,
                SlideImageWidth, SlideImageHeight, null);
        }
        else if (deck.Kind == "pptx" || deck.Kind == "keynote" && deck.ConvertedPath is not null)
        {
            if (Os.PresentationApp is null)
                throw new InvalidOperationException($"PowerPoint isn't installed on {Os.ThisComputer}, so the deck can't be turned into slide pictures.");
            // A Keynote deck is rendered from its converted pptx. The condition above guarantees
            // ConvertedPath is set.
            count = Os.SlidesToCanvas(deck.Kind == "keynote" ? deck.ConvertedPath! : deck.LibraryPath, folder,
                SlideImageWidth, SlideImageHeight);
        }
        else throw new InvalidOperationException("Only PowerPoint decks and PDFs can be sent as slide pictures.");
        if (count == 0) throw new InvalidOperationException("No slides were produced.");
        // The marker is written last and only when count is above zero, so its presence means a
        // finished render. Its first line must stay "backdrop:" plus the stamp, because
        // RenderSlideImagesAsync compares it.
        File.WriteAllText(Path.Combine(folder, CompleteMarker), $"backdrop:{_config().BackdropStamp}\n{count} slides, {DateTime.Now:o}");
        return count;
    }

    private static void Image(Deck deck, PreviewResult r)
    {
        var size = Imaging.Size(deck.LibraryPath);
        if (size is null) { r.State = "Couldn't read this image."; r.Warnings.Add("The image couldn't be opened."); return; }
        if (size.Value.h > 0) r.Aspect = (double)size.Value.w / size.Value.h;
        r.Info = $"{size.Value.w}×{size.Value.h}" + (r.Aspect > 0 ? " · " + Deck.RatioText(r.Aspect) : "");
        r.SlideCount = 1;
    }

    private static void Video(Deck deck, string dir, PreviewResult r)
    {
        try
        {
            var v = Os.ReadVideo(deck.LibraryPath, Path.Combine(dir, "slide_001"));
            if (v is null)
            {
                r.State = $"{Os.Name} couldn't read this video's details. Check it plays on the room PC's player.";
                return;
            }
            if (v.Height > 0) r.Aspect = (double)v.Width / v.Height;
            var d = v.Duration;
            // Hours are shown only for videos of an hour or more, for example 1:05:30. Shorter
            // ones show as 4:07.
            r.Info = $"{v.Width}×{v.Height} · {(d.TotalHours >= 1 ? d.ToString(@"h\:mm\:ss") : d.ToString(@"m\:ss"))}";
            // A zero width means the details weren't read, even though the call returned a value.
            if (v.Width == 0) r.Warnings.Add($"{Os.Name} can't read this video's details. Check it plays on the room PC's player.");
            if (v.ThumbnailPath is not null) r.SlideCount = 1;
            else r.State = $"{Os.Name} couldn't make a still frame for this video.";
        }
        catch (Exception e) { r.State = "Couldn't read this video: " + e.Message; }
    }

    public static string Describe(PreviewResult r, string unit)
    {
        var parts = new List<string>();
        if (r.Aspect > 0) parts.Add(Deck.RatioText(r.Aspect));
        // TrimEnd makes a count of 1 read "1 slide". It strips every trailing 's', so the unit
        // must end in a single one.
        if (r.SlideCount > 0) parts.Add($"{r.SlideCount} {(r.SlideCount == 1 ? unit.TrimEnd('s') : unit)}");
        return string.Join(" · ", parts);
    }

    public void Dispose()
    {
        // The null item is the shutdown signal: the worker returns on it and closes PowerPoint. It
        // must be added before CompleteAdding, which would otherwise refuse it. The thread is a
        // background thread, so the 5-second Join bounds the wait without keeping the process
        // alive.
        try { _queue.Add(null!); _queue.CompleteAdding(); _worker.Join(TimeSpan.FromSeconds(5)); } catch { }
    }

    /// <summary>A piece of work for the preview thread: render a deck's slide pictures and signal when done</summary>
    private sealed class SlideImagesJob
    {
        public Deck Deck { get; init; } = null!;
        public string Folder { get; init; } = "";
        /// <summary>
        /// Continuations run asynchronously so code awaiting Done does not resume on the worker
        /// thread and hold up the queue behind it.
        /// </summary>
        public TaskCompletionSource<int> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
