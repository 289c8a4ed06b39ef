using Sdm.Shared;
using SkiaSharp;

namespace SlideDeckManager.Services;

/// <summary>
/// Image handling via SkiaSharp. Replaces System.Drawing.Common (no native macOS
/// library in .NET 8) and System.Drawing on Windows — same code, both
/// platforms.
/// </summary>
public static class Imaging
{
    public const int PreviewWidth = 960, PreviewHeight = 540;

    // InterpolationMode.HighQualityBicubic, SmoothingMode.HighQuality
    // and PixelOffsetMode.HighQuality → High + antialiasing on material
    static readonly object BackdropLock = new();
    static SKColor _backdropFill = SKColors.Black;
    static SKBitmap? _backdrop;

    static readonly SKPaint Paint = new()
    {
        FilterQuality = SKFilterQuality.High,
        IsAntialias = true
    };

    public static SKBitmap Load(string path)
    {
        using var data = SKData.Create(new MemoryStream(File.ReadAllBytes(path)));
        return SKBitmap.Decode(data) ?? throw new InvalidOperationException(
            "the picture couldn't be read");
    }

    public static (int w, int h)? Size(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            return codec is null ? null : (codec.Info.Width, codec.Info.Height);
        }
        catch { return null; }
    }

    public static void SavePng(SKBitmap bmp, string path)
    {
        using var img = SKImage.FromBitmap(bmp);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }

    /// <summary>JPEG without an alpha channel — otherwise the
    /// transparent areas are filled with black by the encoder.</summary>
    public static void SaveJpeg(SKBitmap bmp, string path, int quality = 92)
    {
        // Drawing over white on an opaque bitmap turns transparent areas white before encoding.
        using var opaque = new SKBitmap(bmp.Width, bmp.Height,
            SKColorType.Rgba8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(opaque))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bmp, 0, 0);
        }
        using var img = SKImage.FromBitmap(opaque);
        using var data = img.Encode(SKEncodedImageFormat.Jpeg, quality)
                         ?? throw new InvalidOperationException(
                             "the picture couldn't be saved as JPEG");
        using var stream = File.Create(path);
        data.SaveTo(stream);
    }

    /// <summary>Scales the picture to fill w×h, centred and cropped at the
    /// edges, with high-quality interpolation, and saves it as JPEG.</summary>
    public static int SaveCroppedToFill(string source, string target, int w, int h, int quality = 92)
    {
        using var bmp = Load(source);
        // The larger of the two scale factors makes the picture cover the whole target; the
        // overflow falls outside the canvas and is cropped. Example: 4000×3000 into 1920×1080
        // scales by 0.48 to 1920×1440, drawn 180 px above the top edge.
        double scale = Math.Max((double)w / bmp.Width, (double)h / bmp.Height);
        float nw = (float)(bmp.Width * scale), nh = (float)(bmp.Height * scale);

        using var dest = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(dest))
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
            canvas.DrawBitmap(bmp,
                new SKRect((w - nw) / 2, (h - nh) / 2, (w + nw) / 2, (h + nh) / 2), paint);
        }
        SaveJpeg(dest, target, quality);
        // Returns the source width, not the target width.
        return bmp.Width;
    }

    /// <summary>
    /// Sets the backdrop for SaveOnCanvas: colour fill, with the picture
    /// (if any) stretched over it.
    /// </summary>
    public static void SetBackdrop(string? imagePath, string colourHex)
    {
        lock (BackdropLock)
        {
            // An unparsable colour falls back to black instead of failing.
            try { _backdropFill = SKColor.Parse("#" + colourHex.TrimStart('#')); }
            catch { _backdropFill = SKColors.Black; }

            // The colour is always re-read, but the picture is reloaded only when the path
            // changes, so repeated calls with the same path keep the decoded bitmap.
            if (imagePath == _backdropPath)
                return;
            _backdropPath = imagePath;
            _backdrop?.Dispose();
            _backdrop = null;
            if (imagePath is null)
                return;
            try
            {
                // An unreadable picture leaves only the colour fill, yet its path stays recorded,
                // so the same path isn't retried until a different one is set.
                _backdrop = Load(imagePath);
            }
            catch { _backdrop = null; }
        }
    }

    /// <summary>
    /// Draws the picture fitted and centred on a screen-sized canvas over the
    /// backdrop and saves the result as PNG.
    /// </summary>
    public static void SaveOnCanvas(SKBitmap image, string path, int cw, int ch)
    {
        // Math.Max guards against a zero-height image; the canvas height is used unguarded, so ch
        // must be positive.
        double srcAspect = (double)image.Width / Math.Max(1, image.Height);
        double dstAspect = (double)cw / ch;
        // Wider-than-screen pictures take the full width and shrink in height, taller ones the
        // full height. Example: 4:3 on 1920×1080 gives 1440×1080, centred with 240 px bands on
        // each side.
        float nw = (float)(srcAspect >= dstAspect ? cw : ch * srcAspect);
        float nh = (float)(srcAspect >= dstAspect ? cw / srcAspect : ch);

        // Adding an alpha channel here would also fill the holes in the glyphs with
        // black once the room flattens the layer; the image is opaque anyway.
        using var canvasBitmap = new SKBitmap(cw, ch, SKColorType.Rgb888x, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(canvasBitmap))
        {
            // The backdrop lock is held only while the shared bitmap and fill are drawn, so
            // SetBackdrop can't dispose the picture mid-draw; the slide itself is drawn outside
            // the lock.
            lock (BackdropLock)
            {
                canvas.Clear(_backdropFill);
                if (_backdrop is not null)
                    canvas.DrawBitmap(_backdrop,
                        new SKRect(0, 0, cw, ch), Paint);
            }
            canvas.DrawBitmap(image,
                new SKRect((cw - nw) / 2, (ch - nh) / 2, (cw - nw) / 2 + nw, (ch - nh) / 2 + nh),
                Paint);
        }
        SavePng(canvasBitmap, path);
    }

    /// <summary>The size within the screen at the same aspect ratio.</summary>
    public static (int w, int h) Fit(double ratio, int cw, int ch)
    {
        double screen = (double)cw / ch;
        // Results never drop below one pixel, even for extreme ratios. Example: ratio 4/3 on
        // 1920×1080 gives (1440, 1080).
        return ratio >= screen
            ? (cw, (int)Math.Max(1, Math.Round(cw / ratio)))
            : ((int)Math.Max(1, Math.Round(ch * ratio)), ch);
    }

    /// <summary>True when at least half of up to five images, spread evenly over
    /// the files matching the pattern, look blank.</summary>
    public static bool LooksBlank(string dir, string pattern, List<string>? log = null)
    {
        var files = Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        // An empty or non-matching folder counts as not blank.
        if (files.Count == 0) return false;
        int n = Math.Min(5, files.Count);
        // Picks indices spread evenly over the sorted list; Distinct only matters if two picks
        // coincide. Example: 12 files give indices 0, 2, 4, 7, 9.
        var sample = Enumerable.Range(0, n)
                               .Select(i => files[i * files.Count / n])
                               .Distinct().ToList();
        int blanks = 0;
        foreach (var f in sample)
        {
            var (blank, report) = Stats(f);
            log?.Add($"  {Path.GetFileName(f)}: {report}");
            if (blank) blanks++;
        }
        // Ties count as blank: 1 of 2, or 3 of 5 sampled images.
        return blanks * 2 >= sample.Count;   // Majority blank
    }

    private static string? _backdropPath;

    public static (bool blank, string report) Stats(string path)
    {
        try
        {
            using var bmp = Load(path);
            long n = 0, bright = 0, visible = 0, opaque = 0, avgSum = 0;
            // Samples every 3rd row and 7th column to keep the scan cheap on large renders.
            for (int y = 0; y < bmp.Height; y += 3)
                for (int x = 0; x < bmp.Width; x += 7)
                {
                    var c = bmp.GetPixel(x, y);
                    n++;
                    if (c.Alpha > 16) opaque++;
                    // A pixel is visible only if it is mostly opaque and some channel exceeds 12,
                    // so near-black and transparent pixels both count as empty.
                    if (c.Alpha > 16 && Math.Max(c.Red, Math.Max(c.Green, c.Blue)) > 12) bright++;
                    avgSum += (c.Red + c.Green + c.Blue) / 3;
                }
            string report = $"{bmp.Width}x{bmp.Height} {Protocol.FormatBytes(new FileInfo(path).Length)}, " +
                            $"opaque {opaque * 100 / Math.Max(n, 1)}%, " +
                            $"visible {bright * 100 / Math.Max(n, 1)}%, " +
                            $"avg brightness {avgSum / Math.Max(n, 1)}";
            // blank = nothing that's actually visible
            return (bright == 0, report);
        }
        catch (Exception ex) { return (false, "couldn't read: " + ex.Message); }
    }

    /// <summary>Renders each page, up to the limit and without the skipped page
    /// numbers, as a separate PNG. Returns the page count and the aspect ratio
    /// of the first rendered page.</summary>
    public static (int pages, double ratio) RenderPdfPages(string pdfPath, string dir, int limit,
        ISet<int>? skip = null)
    {
        using var doc = PdfDoc.Open(pdfPath);
        double firstRatio = 0;
        int n = 0;
        for (int i = 0; i < Math.Min(doc.PageCount, limit); i++)
        {
            // Skip numbers are 1-based page numbers, while the loop index is 0-based.
            if (skip is not null && skip.Contains(i + 1)) continue;
            var (w, h) = doc.PageSize(i);
            // Pages with zero height fall back to 16:9.
            double ratio = h > 0 ? w / h : 16.0 / 9;
            if (n == 0) firstRatio = ratio;
            using var pg = doc.Render(i, PreviewWidth, (int)Math.Round(PreviewWidth / ratio));
            // Output files are numbered consecutively without gaps, independent of skipped pages.
            SavePng(pg, Path.Combine(dir, $"slide_{++n:000}.png"));
        }
        // Returns the full page count of the document, not the number of pages written; firstRatio
        // stays 0 when every page is skipped.
        return (doc.PageCount, firstRatio);
    }

    /// <summary>Each slide directly on the screen backdrop (its final form), at most
    /// 1000 pages. Each page in its own shape; whatever isn't filled with
    /// content is the colour and the chosen picture.</summary>
    public static int RenderPdfToCanvas(string pdfPath, string folder, int cw, int ch,
        ISet<int>? skip = null)
    {
        using var doc = PdfDoc.Open(pdfPath);
        int count = Math.Min(doc.PageCount, 1000);
        int written = 0;
        for (int i = 0; i < count; i++)
        {
            if (skip is not null && skip.Contains(i + 1)) continue;
            var (w, h) = doc.PageSize(i);
            double ratio = h > 0 ? w / h : 16.0 / 9;
            var (bw, bh) = Fit(ratio, cw, ch);
            // Renders at the fitted size so SaveOnCanvas draws at 1:1 rather than rescaling the
            // page.
            using var pg = doc.Render(i, bw, bh);
            SaveOnCanvas(pg, Path.Combine(folder, $"Slide_{++written:000}.png"), cw, ch);
        }
        return written;
    }

    /// <summary>Installed font families, for checking
    /// whether the fonts a deck specifies are also available here.</summary>
    public static HashSet<string> InstalledFonts()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var name in SKFontManager.Default.FontFamilies) set.Add(name);
        }
        catch { }
        return set;
    }
}
