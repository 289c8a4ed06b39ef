/*
 * Implements the platform interface for Windows. Share and credential calls pass straight to
 * WinShares and WinCredentials, while slide previews and canvas renders drive one PowerPoint COM
 * instance cached in _ppt. GetPowerPoint creates that instance lazily and records whether
 * PowerPoint was already running, and ShutdownPresentationApp checks that before quitting it.
 * Previews try a PDF route and two slide-export routes in turn, stopping at the first one that
 * yields non-blank pictures. Video details come from the Windows Storage APIs, awaited
 * synchronously.
 */
using System.Runtime.InteropServices;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using SlideDeckManager.Services;
using Sdm.Shared;

namespace SlideDeckManager.Platform;

/// <summary>Windows: PowerPoint previews over COM, share connections and a saved password.</summary>
public sealed class WindowsPlatform : IPlatform
{
    /// <summary>
    /// A registered PowerPoint.Application ProgID is taken to mean PowerPoint is installed; this
    /// lookup does not start PowerPoint, and the result decides PresentationApp.
    /// </summary>
    private readonly bool _pptInstalled = OperatingSystem.IsWindows()
        && Type.GetTypeFromProgID("PowerPoint.Application") != null; // checked once, not per preview

    public string Name => "Windows";
    public string ThisComputer => "this PC";

    // ---- shares ----
    public string ConnectShare(string uncPath, string account, string password, bool force)
        => WinShares.Ensure(uncPath, account, password, force);
    public void ForgetShare(string uncPath) => WinShares.Forget(uncPath);
    public string LocalPath(string uncPath) => uncPath; // \\server\share\... IS the machine path
    public string HostOf(string path) => Protocol.HostFromUnc(path);

    // ---- credentials ----
    public void SavePassword(string user, string password) => WinCredentials.SavePassword(user, password);
    public string? LoadPassword() => WinCredentials.LoadPassword();
    public void DeletePassword() => WinCredentials.Delete();

    // ---- presentation apps ----
    public string? PresentationApp => _pptInstalled ? "PowerPoint" : null;
    public bool KeynoteAvailable => false; // Keynote exists on Macs only

    /// <summary>
    /// Always throws, consistent with KeynoteAvailable being false.
    /// </summary>
    public void KeynoteExport(string keyPath, string outPath, bool pdf)
        => throw new PlatformNotSupportedException("Keynote only runs on a Mac.");

    /// <summary>
    /// Returns the cached instance if there is one. Otherwise it checks for a POWERPNT process
    /// before CreateInstance, so the flag reflects the state before this program touched
    /// PowerPoint. The DisplayAlerts assignment is best effort.
    /// </summary>
    private object GetPowerPoint()
    {
        if (_ppt != null) return _ppt;
        _pptWasRunning = System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length > 0;
        var t = Type.GetTypeFromProgID("PowerPoint.Application")!;
        _ppt = Activator.CreateInstance(t)!;
        try { _ppt.DisplayAlerts = 1; } catch { }
        return _ppt;
    }

    /// <summary>Render slide_001.png... for the deck.</summary>
    public void MakePreviews(string path, string dir, PreviewResult r)
    {
        // Only the three listed HRESULTs trigger a retry; any other exception goes straight to the
        // caller.
        try
        {
            ExportWithPowerPoint(path, dir, r);
        }
        catch (COMException ce) when (ce.HResult is unchecked((int)0x80010108)
            or unchecked((int)0x800706BA) or unchecked((int)0x800706BE))
        {
            // PowerPoint went away (disconnected / RPC server unavailable / call failed):
            // restart it once and try again.
            _ppt = null;
            // Clearing _ppt makes GetPowerPoint create a fresh instance and re-read
            // _pptWasRunning. A second failure is not caught.
            ExportWithPowerPoint(path, dir, r);
        }
    }

    private void ExportWithPowerPoint(string path, string dir, PreviewResult r)
    {
        object app = GetPowerPoint();
        // The log starts with a timestamp and the deck's file name, and it is written to
        // preview.log whether or not a route succeeds.
        var log = new List<string> { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {Path.GetFileName(path)}" };
        try
        {
            dynamic ppt = app;
            log.Add($"PowerPoint version {ppt.Version} build {ppt.Build}");
        }
        catch { }

        // Some decks come out blank on one route and fine on another, so the PDF route and the
        // slide-export routes are tried in turn until one produces real pictures.
        bool infoDone = false;
        (string name, Action run)[] routes = {
            ("PDF export", () => ExportViaPdf(app, path, dir, r, ref infoDone, log)),
            ("Slide export (no window)", () => ExportSlides(app, path, dir, r, withWindow: false, ref infoDone, log)),
            ("Slide export (minimised window)", () => ExportSlides(app, path, dir, r, withWindow: true, ref infoDone, log)),
        };
        // lastError keeps only the most recent route failure; earlier ones survive only in the
        // log.
        bool good = false;
        Exception? lastError = null;
        foreach (var (name, run) in routes)
        {
            // Clearing every slide_* file before each route stops leftovers from an earlier route
            // or run from being counted as this route's output.
            foreach (var f in Directory.GetFiles(dir, "slide_*"))
                File.Delete(f);
            try
            {
                run();
                int n = Directory.GetFiles(dir, "slide_*.png").Length;
                // A route wins only with at least one PNG that LooksBlank rejects as blank. For
                // example, a PDF route giving 12 blank images falls through to the no-window slide
                // export.
                bool blank = Imaging.LooksBlank(dir, "slide_*.png", log);
                log.Add($"{name}: {n} image(s), {(blank ? "BLANK" : "OK")}");
                if (n > 0 && !blank)
                {
                    good = true;
                    break;
                }
            }
            catch (Exception ex)
            {
                // A failing route does not stop the loop; the next route still runs.
                lastError = ex;
                log.Add($"{name}: failed - {ex.GetType().Name}: {ex.Message}");
            }
        }

        try { File.WriteAllLines(Path.Combine(dir, "preview.log"), log); } catch { }
        if (!good)
        {
            // If no slide info was ever collected, the deck never opened, so the last exception is
            // rethrown. Otherwise the last route's images stay in dir and the result gets a State
            // message instead.
            if (!infoDone && lastError != null) throw lastError;
            r.State = "PowerPoint on this PC only produced blank previews for this deck. Use Open in PowerPoint to check it. (Details: " + Path.Combine(dir, "preview.log") + ")";
        }
    }

    /// <summary>Open read-only; withWindow=true opens it in a minimised window.</summary>
    private static dynamic OpenPresentation(object appObj, string path, bool withWindow)
    {
        dynamic app = appObj;
        // The last argument turns the window on only when withWindow is set.
        dynamic pres = app.Presentations.Open(path, -1, 0, withWindow ? -1 : 0);
        if (withWindow)
        {
            try
            {
                pres.Windows.Item(1).WindowState = 2; // minimised
            }
            catch { }
        }
        return pres;
    }

    private static void ClosePresentation(dynamic? pres)
    {
        // Close and release are tried separately, so a failed Close still releases the COM
        // reference.
        if (pres == null) return;
        try { pres.Close(); }
        catch { }
        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(pres); } catch { }
    }

    /// <summary>
    /// Works only while done is false, then sets it. Whichever route opens the deck first fills
    /// Aspect, SlideCount and the hidden-slide warning, and later routes add no duplicate warning.
    /// For example, 960 by 540 gives an Aspect of about 1.778. A height of 0 leaves Aspect
    /// unchanged.
    /// </summary>
    private static void CollectInfo(dynamic pres, PreviewResult r, ref bool done)
    {
        if (done) return;
        float w = pres.PageSetup.SlideWidth, h = pres.PageSetup.SlideHeight;
        if (h > 0) r.Aspect = w / h;
        int count = pres.Slides.Count;
        r.SlideCount = count;
        List<int> hidden = new();
        // PowerPoint slide indexes are 1-based. Each slide is released in finally even when
        // reading Hidden throws, and a value of -1 counts as hidden.
        for (int i = 1; i <= count; i++)
        {
            dynamic slide = pres.Slides.Item(i);
            try { if ((int)slide.SlideShowTransition.Hidden == -1) hidden.Add(i); }
            catch { } // the flag can be missing on exotic layouts
            finally
            {
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(slide); } catch { }
            }
        }
        // For example, hidden slides 3 and 7 give "Hidden slides 3, 7 won't show in the
        // slideshow."; a single one uses the singular.
        if (hidden.Count > 0)
            r.Warnings.Add($"Hidden slide{(hidden.Count > 1 ? "s" : "")} {string.Join(", ", hidden)} won't show in the slideshow.");
        done = true;
    }

    /// <summary>
    /// Export through PowerPoint's PDF route (ExportAsFixedFormat, SaveCopyAs as a fallback),
    /// then render the PDF pages to slide images.
    /// </summary>
    private static void ExportViaPdf(object app, string path, string dir, PreviewResult r, ref bool infoDone, List<string> log)
    {
        string pdf = Path.Combine(dir, "_render.pdf");
        dynamic? pres = null;
        try
        {
            pres = OpenPresentation(app, path, withWindow: false);
            CollectInfo(pres, r, ref infoDone); // while the deck is still open
            try
            {
                pres.ExportAsFixedFormat(pdf, 2, PrintHiddenSlides: -1); // 2 = ppFixedFormatTypePDF, hidden slides included
            }
            catch (Exception e)
            {
                log.Add("ExportAsFixedFormat failed (" + e.Message + "); trying SaveCopyAs PDF");
                // If SaveCopyAs also fails, its exception goes up to the route loop, which logs it
                // and moves on.
                pres.SaveCopyAs(pdf, 32); // 32 = ppSaveAsPDF
            }
        }
        finally
        {
            // The presentation is closed before the PDF is rendered, even when both exports
            // failed.
            ClosePresentation(pres);
        }
        try
        {
            // A missing PDF is logged as 0 bytes rather than failing here.
            long pdfBytes = File.Exists(pdf) ? new FileInfo(pdf).Length : 0;
            log.Add($"PDF copy: {pdfBytes} bytes");
            // At most 400 pages are rendered.
            int pages = Imaging.RenderPdfPages(pdf, dir, limit: 400).pages;
            log.Add($"PDF pages rendered: {pages}");
        }
        finally
        {
            // The temporary PDF is removed even when rendering throws.
            try { File.Delete(pdf); } catch { }
        }
    }

    private static void ExportSlides(object app, string path, string dir, PreviewResult r, bool withWindow, ref bool infoDone, List<string> log)
    {
        dynamic? pres = null;
        try
        {
            pres = OpenPresentation(app, path, withWindow);
            CollectInfo(pres, r, ref infoDone);
            float w = pres.PageSetup.SlideWidth, h = pres.PageSetup.SlideHeight;
            int longSide = Imaging.PreviewWidth;
            // The height is derived from the slide proportions. For example, w=960, h=540 and
            // PreviewWidth=1280 give 1280*540/960 = 720. Math.Max guards against a zero width.
            int shortSide = (int)Math.Round(longSide * h / Math.Max(w, 1));
            int count = pres.Slides.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic slide = pres.Slides.Item(i);
                try
                {
                    // Names are padded to three digits, slide_001.png and so on, matching the
                    // slide_* patterns used by the route loop.
                    slide.Export(Path.Combine(dir, $"slide_{i:000}.png"), "PNG", longSide, shortSide);
                }
                finally
                {
                    // release each slide right away
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(slide); } catch { }
                }
            }
        }
        finally
        {
            ClosePresentation(pres);
        }
    }

    /// <summary>
    /// Writes Slide_NNN.png images sized cw by ch, leaves hidden slides out and returns how many
    /// were written. It tries the PDF route first and falls back to per-slide export. Unlike
    /// MakePreviews, it does not retry when PowerPoint disconnects.
    /// </summary>
    public int SlidesToCanvas(string path, string folder, int cw, int ch)
    {
        var app = GetPowerPoint();
        string pdf = Path.Combine(folder, "_render.pdf");
        dynamic? pres = null;
        int count = 0;
        try
        {
            pres = OpenPresentation(app, path, withWindow: false);
            try { pres.ExportAsFixedFormat(pdf, 2, PrintHiddenSlides: 0); } // hidden slides left out
            catch { pres.SaveCopyAs(pdf, 32); } // ppSaveAsPDF
        }
        finally
        {
            ClosePresentation(pres);
        }

        // The PDF is deleted even if rendering throws.
        try { count = Imaging.RenderPdfToCanvas(pdf, folder, cw, ch); }
        finally
        {
            try { File.Delete(pdf); } catch { }
        }

        // The PDF result is accepted only if it rendered at least one page and the images are not
        // blank.
        if (count > 0 && !Imaging.LooksBlank(folder, "Slide_*.png")) return count;

        // PDF route blank: export each slide at the fitted size and place it on the canvas.
        foreach (var f in Directory.GetFiles(folder, "Slide_*.png")) File.Delete(f);
        // Resetting count restarts the fallback numbering at Slide_001.
        count = 0;

        pres = null;
        try
        {
            pres = OpenPresentation(app, path, withWindow: false);

            float w = pres.PageSetup.SlideWidth, h = pres.PageSetup.SlideHeight;
            // When the slide height is 0, Fit gets a 16:9 aspect instead.
            var (fw, fh) = Imaging.Fit(h > 0 ? w / h : 16.0 / 9.0, cw, ch);

            int n = pres.Slides.Count;
            string tmp = Path.Combine(folder, "_tmp.png");
            for (int i = 1; i <= n; i++)
            {
                dynamic slide = pres.Slides.Item(i);
                try
                {
                    // A continue inside the try still runs the finally, so skipped slides are
                    // released too. Skipped slides don't advance count, so numbering stays
                    // contiguous. For example, with slide 2 of 4 hidden the files are Slide_001 to
                    // Slide_003.
                    try { if ((int)slide.SlideShowTransition.Hidden == -1) continue; } // skip hidden slides
                    catch { }
                    // Every slide overwrites the same temp file. bmp is disposed at the end of
                    // each pass, before the next export writes to it.
                    slide.Export(tmp, "PNG", fw, fh);
                    using var bmp = Imaging.Load(tmp);
                    Imaging.SaveOnCanvas(bmp, Path.Combine(folder, $"Slide_{++count:000}.png"), cw, ch);
                }
                finally
                {
                    try { System.Runtime.InteropServices.Marshal.ReleaseComObject(slide); } catch { }
                }
            }
            try { File.Delete(tmp); } catch { }
        }
        finally
        {
            ClosePresentation(pres);
        }
        return count;
    }


    /// <summary>
    /// Quit PowerPoint only if this program started it and no presentation is open:
    /// a user's own PowerPoint must not be quit behind their back.
    /// </summary>
    public void ShutdownPresentationApp()
    {
        try
        {
            // Any failure here is ignored. _ppt is cleared either way, so the next GetPowerPoint
            // call creates a new instance.
            if (_ppt != null && !_pptWasRunning && (int)_ppt.Presentations.Count == 0)
                _ppt.Quit();
        }
        catch { }
        _ppt = null;
    }

    /// <summary>
    /// Shared by GetPowerPoint, MakePreviews, SlidesToCanvas and ShutdownPresentationApp; null
    /// means no instance is held.
    /// </summary>
    private dynamic? _ppt;
    /// <summary>
    /// Set by GetPowerPoint each time it creates an instance.
    /// </summary>
    private bool _pptWasRunning;

    public VideoDetails ReadVideo(string path, string thumbBase)
    {
        // Each WinRT call is blocked on with GetAwaiter().GetResult(), so this method holds the
        // calling thread until the file, its properties and the thumbnail are ready.
        var file = StorageFile.GetFileFromPathAsync(path).AsTask().GetAwaiter().GetResult();
        var props = file.Properties.GetVideoPropertiesAsync().AsTask().GetAwaiter().GetResult();
        string? thumbPath = null;
        using (var thumb = file.GetThumbnailAsync(ThumbnailMode.SingleItem, 960,
                   ThumbnailOptions.ResizeThumbnail).AsTask().GetAwaiter().GetResult())
        {
            // A thumbnail is saved only when one is returned as an image; otherwise thumbPath
            // stays null. PNG and JPEG keep their extensions, and anything else is saved with
            // .bmp.
            if (thumb != null && thumb.Type == ThumbnailType.Image)
            {
                string ext = thumb.ContentType switch { "image/png" => ".png", "image/jpeg" => ".jpg", _ => ".bmp" };
                thumbPath = thumbBase + ext;
                using var src = thumb.AsStreamForRead();
                using var dst = File.Create(thumbPath);
                src.CopyTo(dst);
            }
        }
        // The Width and Height properties are cast to int for VideoDetails.
        return new VideoDetails((int)props.Width, (int)props.Height, props.Duration, thumbPath);
    }

    public void OpenFile(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    /// <summary>
    /// Opens Explorer with the file selected; the path is quoted so spaces survive.
    /// </summary>
    public void RevealFile(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
    public void OpenFolder(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    /// <summary>
    /// The roaming ApplicationData folder plus a SlideDeckManager subfolder.
    /// </summary>
    public string AppDataFolder => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SlideDeckManager");
}
