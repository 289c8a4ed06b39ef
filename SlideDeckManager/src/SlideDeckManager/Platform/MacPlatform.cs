/*
 * Runs the macOS side of the platform interface: it maps UNC-style share paths onto local mount
 * points, mounts SMB shares with mount_smbfs, keeps one password in the Keychain, renders deck
 * previews by exporting a PDF through PowerPoint or Keynote under AppleScript, reads video details
 * and opens files. Nearly every OS call goes through Run, which starts a command-line tool and
 * returns its exit code and output instead of throwing. Share state lives in static dictionaries
 * guarded by MountLock, so all instances share it. LocalPath records where a share will appear,
 * ConnectShare mounts it and records the real mount point, and Split maps either form back to host
 * and share. The preview methods stage a copy of the deck, export a PDF, pass it to the imaging
 * code and then delete the PDF.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using SlideDeckManager.Services;

namespace SlideDeckManager.Platform;

/// <summary>macOS specifics.</summary>
public sealed partial class MacPlatform : IPlatform
{
    // ---------------------------------------------------------------- shares -

    private const string KeychainService = "SlideDeckManager/RoomShare";

    public string Name => "macOS";
    public string ThisComputer => "this Mac";
    public string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Library", "Application Support", "SlideDeckManager");

    /// <summary>Where we choose to mount: under our own subtree so we only ever
    /// tidy away mounts we placed.</summary>
    private string MountRoot => Path.Combine(AppDataFolder, "Shares");

    /// <summary>
    /// Guards Mounts, Checked and Known. Because they are static, every MacPlatform in the process
    /// sees the same mounts.
    /// </summary>
    private static readonly object MountLock = new();

    /// <summary>
    /// Maps a share key (the lower-cased \\host\share) to the mount point actually in use. That can
    /// be one Finder made rather than the default.
    /// </summary>
    private static readonly Dictionary<string, string> Mounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a share key to the last time a mount was made or found. ConnectShare uses it to skip
    /// re-checking within 30 seconds.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Checked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a mount point to its host and share. The comparison is ordinal, so a local path must
    /// match the recorded case exactly to map back.
    /// </summary>
    private static readonly Dictionary<string, (string Host, string Share)> Known = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns host and share for either a \\host\share path (with / or \) or a local path under a
    /// mount point already recorded in Known. It returns null when neither fits.
    /// </summary>
    private static (string Host, string Share)? Split(string path)
    {
        // For a local path, a known mount point matches when it is the whole path or is followed
        // by '/'. So ".../Decks/a.pptx" matches ".../Decks", but ".../Decks2" does not.
        if (!path.StartsWith(@"\\") && !path.StartsWith("//"))
        {
            lock (MountLock)
            foreach (var (mountPoint, share) in Known)
                if (path == mountPoint || path.StartsWith(mountPoint + "/", StringComparison.Ordinal))
                    return share;
            return null;
        }
        // Forward slashes are turned into backslashes so the share root is found in one form. The
        // root is then split once after the leading backslashes: "\\srv\Decks" gives ("srv",
        // "Decks"), and a root with no second part gives null.
        var root = Sdm.Shared.Protocol.ShareRootFromUnc(path.Replace('/', '\\'));
        if (root is null) return null;
        var parts = root.TrimStart('\\').Split('\\', 2);
        return parts.Length == 2 ? (parts[0], parts[1]) : null;
    }

    /// <summary>
    /// Lower-cased, so "\\SRV\Decks" and "\\srv\decks" land on one entry.
    /// </summary>
    private static string Key(string host, string share) => ($@"\\{host}\{share}").ToLowerInvariant();

    /// <summary>
    /// For example, host "room 1" and share "Decks" give MountRoot/room_1/Decks.
    /// </summary>
    private string DefaultMountPoint(string host, string share)
        => Path.Combine(MountRoot, Safe(host), Safe(share));

    /// <summary>
    /// Every character other than a letter, digit, '-', '.' or '_' becomes '_', so a separator in a
    /// name can't add a folder level. Different names can end up the same, for example "a b" and
    /// "a_b".
    /// </summary>
    private static string Safe(string s)
    {
        // A name under a user-writable folder, so path tricks aren't a concern.
        return new string(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_').ToArray());
    }

    /// <summary>
    /// Gives the local path a share path will have, without mounting anything. A path that isn't a
    /// share is returned unchanged. For example, "\\srv\Decks\Day1\a.pptx" with nothing mounted
    /// becomes MountRoot/srv/Decks/Day1/a.pptx.
    /// </summary>
    public string? LocalPath(string path)
    {
        if (!path.StartsWith(@"\\") && !path.StartsWith("//")) return path;

        var unc = path.Replace('/', '\\');
        if (Split(unc) is not var (host, share)) return path;

        string mountPoint;
        lock (MountLock)
        {
            // The recorded mount point wins over the default. Both are put in Known so that Split
            // can map either one back to the share.
            mountPoint = Mounts.TryGetValue(Key(host, share), out var mp) ? mp : DefaultMountPoint(host, share);
            Known[DefaultMountPoint(host, share)] = (host, share);   // also recognise the path we'd mount at
            Known[mountPoint] = (host, share);
        }

        // Skip(2) drops the host and share segments, and RemoveEmptyEntries ignores doubled
        // separators. What is left is appended below the mount point.
        var tail = unc.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries).Skip(2).ToArray();

        return tail.Length == 0 ? mountPoint : Path.Combine(new[] { mountPoint }.Concat(tail).ToArray());
    }

    /// <summary>
    /// Returns null on success, or when there is nothing to do (including a path that isn't a
    /// share). Otherwise it returns a message ready to show the user. Order: recent-check shortcut,
    /// existing mount, account check, then a fresh mount.
    /// </summary>
    public string? ConnectShare(string path, string? account, string? password, bool force)
    {
        if (Split(path) is not var (host, share)) return null;
        var key = Key(host, share);

        // The shortcut applies only when force is false, the share was checked in the last 30
        // seconds and its recorded mount folder still exists. Then no tool is run at all.
        lock (MountLock)
            if (!force && Checked.TryGetValue(key, out var at) && DateTime.Now - at < TimeSpan.FromSeconds(30)
                && Mounts.TryGetValue(key, out var already) && Directory.Exists(already))
                return null;

        // Already mounted – possibly by Finder rather than us, or under a variant
        // of the server's name rather than exactly as we'd name it.
        if (FindMount(host, share) is { } existing)
        {
            lock (MountLock) { Mounts[key] = existing; Known[existing] = (host, share); Checked[key] = DateTime.Now; }
            return null;
        }

        // Nothing is mounted without an account. The password may be empty.
        if (string.IsNullOrWhiteSpace(account))
            return $@"\\{host}\{share}: enter the room account name and password in Settings → Event.";

        // mount_smbfs needs the mount point folder to exist first.
        var mountPoint = DefaultMountPoint(host, share);
        try { Directory.CreateDirectory(mountPoint); }
        catch (Exception e) { return $"Couldn't make a folder to connect to {share}: {e.Message}"; }

        // Account naming:
        //  · contains a backslash   → DOMAIN\user; mount_smbfs wants DOMAIN;user.
        //  · host is an IP address or a .local name → the account as it is.
        //  · otherwise              → the host name stands in as the domain.
        var isJoined = account.Contains('\\');
        var mountUser = isJoined
            ? account.Replace('\\', ';')
            : (IPAddress.TryParse(host, out _) || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) ? account : $"{host};{account}";

        // Escaping would hide the ';' between domain and user, so it is put back.
        var url = $"//{Uri.EscapeDataString(mountUser).Replace("%3B", ";")}:{Uri.EscapeDataString(password ?? "")}@{host}/{Uri.EscapeDataString(share)}";

        // "-o nobrowse" asks macOS not to show the volume in Finder. On timeout Run returns -1
        // with "timed out" in stderr, which falls into the unreachable-machine message below.
        var (rc, _, err) = Run("/sbin/mount_smbfs", TimeSpan.FromSeconds(25), "-o", "nobrowse", url, mountPoint);

        // On success the mount is looked up again, because the share may sit at another path. The
        // default mount point is used only when the lookup finds nothing.
        if (rc == 0 || err.Contains("File exists", StringComparison.OrdinalIgnoreCase))
        {
            // 'File exists' is what mount_smbfs reports when the same share is already mounted at another path.
            var at = FindMount(host, share) ?? mountPoint;
            lock (MountLock) { Mounts[key] = at; Known[at] = (host, share); Checked[key] = DateTime.Now; }
            return null;
        }

        var where = $@"\\{host}\{share}";
        // Stderr is sorted by substring, and the order matters: authentication is tested before
        // reachability, then missing share. Anything else, including Run's -2 start failure, gets
        // the raw text or the exit code.
        if (err.Contains("Authentication", StringComparison.OrdinalIgnoreCase)
            || err.Contains("permission denied", StringComparison.OrdinalIgnoreCase))
            return $"{where}: the account name or password was rejected. Check Event settings match the Room Client.";
        if (err.Contains("No route", StringComparison.OrdinalIgnoreCase)
            || err.Contains("Server connection failed", StringComparison.OrdinalIgnoreCase)
            || err.Contains("Unknown host", StringComparison.OrdinalIgnoreCase)
            || err.Contains("timed out", StringComparison.OrdinalIgnoreCase))
            return $"{where}: the room machine can't be reached. Is it on and connected?";
        if (err.Contains("No such file", StringComparison.OrdinalIgnoreCase)
            || (err.Contains("share", StringComparison.OrdinalIgnoreCase) && err.Contains("not", StringComparison.OrdinalIgnoreCase)))
            return $"{where}: the share name wasn't found on the room machine.";
        return $"{where}: couldn't connect ({(err.Trim().Length > 0 ? err.Trim() : $"mount_smbfs exit {rc}")}).";
    }

    /// <summary>
    /// Works for UNC paths and for local paths under a recorded mount point.
    /// </summary>
    public string? HostOf(string path) => Split(path)?.Host;

    /// <summary>
    /// Clears only the recent-check time, so the next ConnectShare checks the mount again. Mounts
    /// and Known keep their entries.
    /// </summary>
    public void ForgetShare(string path)
    {
        if (Split(path) is not var (host, share)) return;
        lock (MountLock) Checked.Remove(Key(host, share));
        // The mount stays – the user may still be using it.
    }

    /// <summary>
    /// Matches lines of mount output such as "//jo@srv/Decks on /Volumes/Decks (smbfs, ...)". An
    /// optional "user@" is skipped, the share runs lazily up to " on ", and the mount point runs up
    /// to " (smbfs" or " (smb".
    /// </summary>
    [GeneratedRegex(@"^//(?:[^@/]*@)?(?<host>[^/]+)/(?<share>.+?) on (?<mp>.+?) \((?:smbfs|smb)", RegexOptions.IgnoreCase)]
    private static partial Regex MountLine();

    /// <summary>
    /// The mount point if <paramref name="share"/> on <paramref name="host"/> is already mounted –
    /// including by Finder – even where the OS reports a variant of the server's name.
    /// </summary>
    private static string? FindMount(string host, string share)
    {
        // If mount fails, this returns null and ConnectShare goes on to mount the share itself.
        // Host and share are percent-decoded before comparing because mount prints them
        // URL-encoded.
        var (rc, lines, _) = Run("/sbin/mount", TimeSpan.FromSeconds(5));
        if (rc != 0) return null;
        foreach (var line in lines.Split('\n'))
        {
            var m = MountLine().Match(line.Trim());
            if (m.Success
                && string.Equals(Uri.UnescapeDataString(m.Groups["share"].Value), share, StringComparison.OrdinalIgnoreCase)
                && SameHost(Uri.UnescapeDataString(m.Groups["host"].Value), host))
                return m.Groups["mp"].Value;
        }

        return null;
    }

    /// <summary>
    /// For example, "Room1._smb._tcp.local" and "room1.local" both reduce to "room1" and count as
    /// the same host.
    /// </summary>
    private static bool SameHost(string a, string b)
    {
        // The server's name as macOS recorded it vs the one we dialled.
        string Norm(string h) => h.ToLowerInvariant().Replace("._smb._tcp.local", "").Replace(".local", "").TrimEnd('.');
        return Norm(a) == Norm(b);
    }

    // ----------------------------------------------------------- credentials -

    public void SavePassword(string user, string password)
    {
        // -U updates an existing item for this account and service instead of failing. Any
        // non-zero exit becomes an IOException carrying the tool's message.
        var (rc, _, err) = Run("/usr/bin/security", TimeSpan.FromSeconds(10),
            "add-generic-password", "-U", "-a", user, "-s", KeychainService, "-w", password);
        if (rc != 0) throw new IOException("Couldn't save the password in the Keychain: " + err.Trim());
    }

    public string? LoadPassword()
    {
        // Looks up by service alone. -w prints only the password, and its trailing newline is
        // trimmed. Any failure, such as no item, gives null.
        var (rc, output, _) = Run("/usr/bin/security", TimeSpan.FromSeconds(10),
            "find-generic-password", "-s", KeychainService, "-w");
        return rc != 0 ? null : output.TrimEnd('\n', '\r');
    }

    public void DeletePassword()
    {
        // The result is ignored, so deleting when nothing is stored is not an error.
        Run("/usr/bin/security", TimeSpan.FromSeconds(10), "delete-generic-password", "-s", KeychainService);
    }

    // ------------------------------------------------------------- preview -

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string?> Versions = new();

    /// <summary>A bundle's version from its Info.plist, read once per run.</summary>
    private static string? AppVersion(string app) => Versions.GetOrAdd(app, ReadAppVersion);

    /// <summary>
    /// Tries the XML form first, then plutil for binary plists. plutil failing gives "", and an
    /// exception such as a missing Info.plist gives null. In both cases PresentationApp shows just
    /// the app name after Trim.
    /// </summary>
    private static string? ReadAppVersion(string app)
    {
        try
        {
            var plist = File.ReadAllText(Path.Combine(app, "Contents", "Info.plist"));
            var fromXml = Regex.Match(plist, @"<key>CFBundleShortVersionString</key>\s*<string>([^<]+)</string>");
            if (fromXml.Success) return fromXml.Groups[1].Value;

            // Binary plists can't be read with a regex. Ask plutil instead.
            var (rc, output, _) = Run("/usr/bin/plutil", TimeSpan.FromSeconds(5),
                "-extract", "CFBundleShortVersionString", "raw", "-o", "-", Path.Combine(app, "Contents", "Info.plist"));
            return rc == 0 ? output.Trim() : "";
        }
        catch { return null; }
    }

    /// <summary>
    /// Detection is only by the bundle folder existing in /Applications.
    /// </summary>
    private static bool HasPowerPoint => Directory.Exists(PowerPointApp);

    public bool KeynoteAvailable => Directory.Exists(KeynoteApp);

    /// <summary>
    /// Gives "PowerPoint" or "Keynote" followed by its version, or null when neither bundle is
    /// present.
    /// </summary>
    public string? PresentationApp
    {
        // Which app the preview path uses – PowerPoint by preference, Keynote otherwise.
        get
        {
            if (HasPowerPoint) return $"PowerPoint {AppVersion(PowerPointApp)}".Trim();
            return KeynoteAvailable ? $"Keynote {AppVersion(KeynoteApp)}".Trim() : null;
        }
    }

    private const string PowerPointApp = "/Applications/Microsoft PowerPoint.app";
    private const string KeynoteApp = "/Applications/Keynote.app";

    /// <summary>Folders PowerPoint can open files in, in order of preference.</summary>
    private static IEnumerable<string> OfficeWorkFolders()
    {
        var lib = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");

        // 1. Shared with every Office app – the most robust target.
        yield return Path.Combine(lib, "Group Containers", "UBF8T346G9.Office", "SlideDeckManager");

        // 2. PowerPoint's own sandbox tmp.
        yield return Path.Combine(lib, "Containers", "com.microsoft.Powerpoint", "Data", "tmp", "SlideDeckManager");

        // 3. System temp.
        yield return Path.Combine(Path.GetTempPath(), "SlideDeckManager-PowerPoint");
    }

    /// <summary>
    /// Copies the deck into a fresh folder named "sdm-" plus 12 hex characters. The file gets the
    /// same name and the lower-cased extension, e.g. sdm-0a1b2c3d4e5f/sdm-0a1b2c3d4e5f.pptx. The
    /// unique name is what PowerPointPdfScript waits for. A failed folder is deleted and the next
    /// one tried. The caller must delete the returned folder.
    /// </summary>
    private static (string folder, string file) StageForPowerPoint(string deckPath, List<string> log)
    {
        // The staged name is a GUID – never anything anyone supplied.
        var name = "sdm-" + Guid.NewGuid().ToString("N")[..12];

        foreach (var parent in OfficeWorkFolders())
        {
            var folder = Path.Combine(parent, name);
            try
            {
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, name + Path.GetExtension(deckPath).ToLowerInvariant());
                File.Copy(deckPath, file, overwrite: true);
                log.Add($"Work folder: {folder}");
                return (folder, file);
            }
            catch (Exception e)
            {
                log.Add($"Can't use {parent}: {e.Message}");
                try { Directory.Delete(folder, true); } catch { /* leave nothing behind where we don't have rights */ }
            }
        }
        throw new IOException("Couldn't copy the deck to a folder PowerPoint can open (see preview.log).");
    }
    /// <summary>
    /// Exports a deck through Keynote – to PDF, or to PowerPoint when <paramref name="pdf"/> is false.
    /// </summary>
    public void KeynoteExport(string keyPath, string outPath, bool pdf)
    {
        // Any old output is deleted first, so the check at the end only passes for a file Keynote
        // has just written.
        if (!KeynoteAvailable) throw new InvalidOperationException("Keynote isn't installed on this Mac.");
        try { if (File.Exists(outPath)) File.Delete(outPath); } catch { }
        // Paths go in as argv rather than into the script text. The AppleScript timeout of 600
        // seconds equals the 10-minute process limit.
        RunAppleScript(TimeSpan.FromMinutes(10),
            new[]
            {
                "on run argv",
                "  set src to POSIX file (item 1 of argv)",
                "  set dst to POSIX file (item 2 of argv)",
                "  with timeout of 600 seconds",
                "    tell application \"Keynote\"",
                "      set theDoc to open src",
                pdf ? "      export theDoc to dst as PDF"
                    : "      export theDoc to dst as Microsoft PowerPoint",
                "      close theDoc saving no",
                "    end tell",
                "  end timeout",
                "end run"
            },
            "Keynote",
            keyPath, outPath);

        if (!File.Exists(outPath) || new FileInfo(outPath).Length == 0)
            throw new IOException("Keynote finished but didn't write the file.");
    }

    /// <summary>
    /// Stages a copy, has PowerPoint save it as PDF inside the staging folder, then copies the PDF
    /// out. The finally block removes the staging folder whether or not this worked.
    /// </summary>
    private static void PowerPointToPdf(string deckPath, string pdfPath, List<string> log)
    {
        var (folder, file) = StageForPowerPoint(deckPath, log);
        try
        {
            var produced = Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + ".pdf");
            // The 11-minute process limit is longer than the script's own 600-second timeout, so
            // the script's timeout error normally arrives first.
            RunAppleScript(TimeSpan.FromMinutes(11),
                PowerPointPdfScript, "PowerPoint",
                file, produced, Path.GetFileNameWithoutExtension(file));

            // PowerPoint's PDF export runs asynchronously – it can still be writing the file
            // after the AppleScript has returned. Instead of relying solely on a fixed delay,
            // poll until the file exists and its size has stabilised over two consecutive checks.
            long lastSize = -1;
            // 120 checks of 250 ms each. lastSize starts at -1, so the first reading can't count
            // as stable. Sizes 0, 5000, 8000, 8000 stop at the fourth check.
            for (var tries = 0; tries < 120; tries++)   // up to 30 seconds
            {
                var size = File.Exists(produced) ? new FileInfo(produced).Length : -1L;
                if (size > 0 && size == lastSize) break;   // stable & non-empty
                lastSize = size;
                Thread.Sleep(250);
            }

            // Checked again because the loop can run out without the file ever becoming stable.
            if (!File.Exists(produced) || new FileInfo(produced).Length == 0)
                throw new IOException("PowerPoint finished but didn't write the PDF.");
            File.Copy(produced, pdfPath, overwrite: true);
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Tries PowerPoint, then Keynote, and returns the name of the app that made the PDF. An
    /// authorization failure in PowerPoint is rethrown at once only when Keynote is missing;
    /// otherwise Keynote still gets a try.
    /// </summary>
    private string ExportPdf(string deckPath, string pdfPath, List<string> log)
    {
        var failures = new List<string>();

        if (HasPowerPoint)
        {
            try { PowerPointToPdf(deckPath, pdfPath, log); return "PowerPoint"; }
            catch (Exception e)
            {
                log.Add("PowerPoint failed: " + e.Message);
                failures.Add(e.Message);
                // Automation blocked and nothing else to try: pass that on as it is.
                if (e is UnauthorizedAccessException && !KeynoteAvailable) throw;
            }
        }

        if (KeynoteAvailable)
        {
            try
            {
                KeynoteExport(deckPath, pdfPath, pdf: true);
                if (failures.Count > 0) log.Add("Keynote made the PDF instead.");
                return "Keynote";
            }
            catch (Exception e)
            {
                log.Add("Keynote failed: " + e.Message);
                failures.Add(e.Message);
            }
        }

        // No failures here means neither app was installed. Otherwise the messages are joined,
        // giving "A Then Keynote: B" when both failed and just one message when only one app was
        // tried.
        if (failures.Count == 0)
            throw new InvalidOperationException("Neither PowerPoint nor Keynote is installed on this Mac.");
        throw new IOException(string.Join(" Then Keynote: ", failures));
    }
    /// <summary>
    /// The hidden slides of a deck to leave out when its PDF has one page per slide;
    /// null where the deck can't be read or hides nothing.
    /// </summary>
    private static HashSet<int>? HiddenPagesToSkip(string deckPath, int pdfPages, out PptxReport? rep)
    {
        // Only zip-based PowerPoint formats are inspected. The hidden set is used only when the
        // PDF has exactly one page per slide, i.e. the export kept the hidden slides.
        rep = null;
        if (!PreviewService.ZipPowerPointExt.Contains(Path.GetExtension(deckPath).ToLowerInvariant())) return null;
        try { rep = PptxInspector.Inspect(deckPath); } catch { return null; }
        if (rep.HiddenSlides.Count == 0 || pdfPages != rep.SlideCount) return null;
        return rep.HiddenSlides.ToHashSet();
    }

    /// <summary>
    /// Writes slide images into dir and fills in r. Everything that happens goes to a log that is
    /// written to preview.log in the finally block, even on failure.
    /// </summary>
    public void MakePreviews(string deckPath, string dir, PreviewResult r)
    {
        var pdf = Path.Combine(dir, "_render.pdf");
        var log = new List<string> { $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {Path.GetFileName(deckPath)}  ({PresentationApp})" };
        try
        {
            string via;
            // If the export throws, the filter tries Quick Look first. When that succeeds, the
            // deck is marked Ready with a warning. When it fails, the exception is not caught here
            // and reaches the outer catch, which logs and rethrows it.
            try { via = ExportPdf(deckPath, pdf, log); }
            catch (Exception pptError) when (QuickLookFirstSlide(deckPath, dir, log))
            {
                r.Warnings.Add("Only the first slide could be previewed: " + pptError.Message);
                r.State = "Ready";
                return;
            }
            log.Add($"{via} PDF export: {new FileInfo(pdf).Length} bytes");

            // At most 400 pages are rendered. SlideCount and Aspect are set only when the caller
            // left them at 0.
            var (total, aspect) = Imaging.RenderPdfPages(pdf, dir, limit: 400);
            log.Add($"PDF pages rendered: {total}");
            if (r.SlideCount == 0) r.SlideCount = total;
            if (r.Aspect == 0) r.Aspect = aspect;

            // A blank render still leaves the images in place. State then carries a message
            // instead of a plain status.
            if (Imaging.LooksBlank(dir, "slide_*.png", log))
                r.State = via + " only produced blank previews for this deck. Use Open file to check it.";
        }
        catch (Exception e)
        {
            log.Add("Failed: " + e);
            throw;
        }
        finally
        {
            try { File.Delete(pdf); } catch { }
            try { File.WriteAllLines(Path.Combine(dir, "preview.log"), log); } catch { }
        }
    }

    /// <summary>
    /// Exports a PDF, counts its pages, works out which hidden slides to drop, and returns the
    /// result of drawing the pages onto a cw by ch canvas in folder. The export log is thrown away,
    /// and the PDF is deleted afterwards.
    /// </summary>
    public int SlidesToCanvas(string deckPath, string folder, int cw, int ch)
    {
        var pdf = Path.Combine(folder, "_render.pdf");
        try
        {
            ExportPdf(deckPath, pdf, new List<string>());
            int pages; HashSet<int>? hidden;
            using (var doc = PdfDoc.Open(pdf)) pages = doc.PageCount;
            hidden = HiddenPagesToSkip(deckPath, pages, out _);
            return Imaging.RenderPdfToCanvas(pdf, folder, cw, ch, hidden);
        }
        finally { try { File.Delete(pdf); } catch { } }
    }

    public void ShutdownPresentationApp()
    {
    }



    // ------------------------------------------------------- AppleScript -

    private static void RunAppleScript(TimeSpan timeout, string[] lines, string app, params string[] args)
    {
        // Each script line becomes its own "-e" argument. The trailing args become argv for "on
        // run argv".
        var argv = new List<string>();
        foreach (var line in lines) { argv.Add("-e"); argv.Add(line); }
        argv.AddRange(args);

        var (code, _, stderr) = Run("/usr/bin/osascript", timeout, argv.ToArray());
        if (code == 0) return;

        // -1 is Run's timeout code.
        if (code == -1)
            throw new TimeoutException($"{app} didn't finish in time. It may be showing a message on this Mac.");
        // The -1743 code or "Not authorized" text becomes UnauthorizedAccessException, which
        // ExportPdf treats differently from other failures. Everything else, including Run's -2,
        // becomes an IOException.
        if (stderr.Contains("-1743") || stderr.Contains("Not authorized", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(
                $"macOS blocked Slide Deck Manager from using {app}. Open System Settings → Privacy & Security → Automation and allow Slide Deck Manager to control {app}.");
        throw new IOException($"{app}: {(stderr.Trim().Length > 0 ? stderr.Trim() : $"exit code {code}")}");
    }

    /// <summary>
    /// Width, height and duration come from Spotlight metadata, and the thumbnail comes from Quick
    /// Look. The result is null only when both the width and the thumbnail are missing.
    /// </summary>
    public VideoDetails ReadVideo(string path, string thumbBase)
    {
        int w = 0, h = 0;
        double seconds = 0;
        var (c, o, _) = Run("/usr/bin/mdls", TimeSpan.FromSeconds(10),
            "-name", "kMDItemPixelWidth", "-name", "kMDItemPixelHeight", "-name", "kMDItemDurationSeconds", path);
        if (c == 0)
        {
            foreach (var line in o.Split('\n'))
            {
                // mdls prints lines like "kMDItemPixelWidth = 1920". The text is split at the
                // first '='. Values such as "(null)" fail TryParse and leave 0.
                var kv = line.Split('=', 2);
                if (kv.Length != 2) continue;
                var v = kv[1].Trim();
                if (kv[0].Contains("PixelWidth")) int.TryParse(v, out w);
                else if (kv[0].Contains("PixelHeight")) int.TryParse(v, out h);
                else if (kv[0].Contains("Duration"))
                    double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out seconds);
            }
        }

        // Quick Look is Apple's own thumbnail generator: it knows every container
        // the OS knows.
        string? thumb = null;
        var scratch = Path.Combine(Path.GetTempPath(), "sdm-ql-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            // Asks for a 960-pixel thumbnail in a scratch folder. The first PNG found is copied to
            // thumbBase + ".png".
            Run("/usr/bin/qlmanage", TimeSpan.FromSeconds(30), "-t", "-s", "960", "-o", scratch, path);
            if (Directory.GetFiles(scratch, "*.png").FirstOrDefault() is { } png)
            {
                thumb = thumbBase + ".png";
                File.Copy(png, thumb, overwrite: true);
                // Width and height are taken from the thumbnail only when mdls gave no width.
                if (w == 0 && Imaging.Size(thumb) is var (tw, th)) { w = tw; h = th; }
            }
        }
        finally { try { Directory.Delete(scratch, true); } catch { } }

        if (w == 0 && thumb == null) return null;
        return new VideoDetails(w, h, TimeSpan.FromSeconds(seconds), thumb);
    }



    /// <summary>
    /// The result of open is ignored, so failures here are silent.
    /// </summary>
    public void OpenFile(string path) => Run("/usr/bin/open", TimeSpan.FromSeconds(10), path);

    public void RevealFile(string path) => Run("/usr/bin/open", TimeSpan.FromSeconds(10), "-R", path);   // Finder shows its containing folder, file selected

    public void OpenFolder(string path) => Run("/usr/bin/open", TimeSpan.FromSeconds(10), path);

    // ------------------------------------------------------------ process -

    /// <summary>Runs <paramref name="exe"/>. Never throws – failure is (-2, "", message) so callers can just read the text.</summary>
    internal static (int code, string stdout, string stderr) Run(string exe, TimeSpan timeout, params string[] args)
    {
        try
        {
            // ArgumentList passes each argument as it is – there is no command line to quote.
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var process = Process.Start(psi)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                try { process.Kill(true); } catch { }
                return (-1, "", "timed out");
            }
            return (process.ExitCode, output.Result, error.Result);
        }
        catch (Exception e)
        {
            // A start failure, such as a missing executable, lands here as -2 with the exception
            // message.
            return (-2, "", e.Message);
        }
    }

    /// <summary>
    /// Converts the first slide through Quick Look – the same renderer Finder uses. Only one
    /// slide, and the caller says why the others aren't there.
    /// </summary>
    private static bool QuickLookFirstSlide(string deckPath, string dir, List<string> log)
    {
        var temp = Path.Combine(Path.GetTempPath(), "sdm-ql-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temp);
            Run("/usr/bin/qlmanage", TimeSpan.FromSeconds(60), "-t", "-s", "1920", "-o", temp, deckPath);
            var png = Directory.GetFiles(temp, "*.png").FirstOrDefault();
            if (png is null) { log.Add("Quick Look made no picture."); return false; }

            using var bmp = Imaging.Load(png);
            Imaging.SaveOnCanvas(bmp, Path.Combine(dir, "slide_001.png"), Imaging.PreviewWidth, Imaging.PreviewHeight);
            log.Add("Used Quick Look's picture of the first slide.");
            return true;
        }
        catch (Exception e) { log.Add("Quick Look failed: " + e.Message); return false; }
        finally { try { Directory.Delete(temp, true); } catch { } }
    }

    /// <summary>
    /// argv is the staged file, the target PDF path and the staged name without extension. The
    /// script waits up to 240 × 0.25 s (60 s) for a presentation whose name starts with that staged
    /// name, and raises error 9001 if none appears. If saving fails, it closes the presentation
    /// without saving and re-raises the original error so RunAppleScript can report it.
    /// </summary>
    private static readonly string[] PowerPointPdfScript =
    {
        "on run argv",
        "  set srcFile to POSIX file (item 1 of argv)",
        "  set dstPath to (POSIX file (item 2 of argv)) as text",
        "  set wanted to item 3 of argv",
        "  with timeout of 600 seconds",
        "    tell application \"Microsoft PowerPoint\"",
        "      open srcFile",
        // Opening is asynchronous, so wait for the presentation whose name
        // matches this job's, which is unique.
        "      set p to missing value",
        "      repeat 240 times",
        "        repeat with x in presentations",
        "          try",
        "            if (name of x) starts with wanted then set p to contents of x",
        "          end try",
        "        end repeat",
        "        if p is not missing value then exit repeat",
        "        delay 0.25",
        "      end repeat",
        "      if p is missing value then error \"PowerPoint didn't finish opening the deck (it may be showing a message, e.g. about a damaged file or a password).\" number 9001",
        "      try",
        "        save p in dstPath as save as PDF",
        "      on error errMsg number errNum",
        "        try",
        "          close p saving no",
        "        end try",
        "        error errMsg number errNum",
        "      end try",
        "      close p saving no",
        "    end tell",
        "  end timeout",
        "end run"
    };
}
