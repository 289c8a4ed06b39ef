using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Sdm.Shared;
namespace SlideDeckManager.Services;

/// File handling on the team share.
///
/// Everything here goes through plain System.IO on whatever mount [SharePaths.Local]
/// returned — the client's own NAS connection on Windows, Linux or macOS. There is
/// deliberately no locking and no helper service, so a client that has crashed never
/// holds anything: its share connection and nothing else.
public static class ShareFiles
{
    /// Every file in an event folder except the transfers that are still in flight.
    public static List<string> ListNames(string folder) =>
        Directory.EnumerateFiles(folder)
                 .Select(Path.GetFileName)
                 .Where(n => n is not null && !n.EndsWith(".sdmpart", StringComparison.OrdinalIgnoreCase))
                 .Select(n => n!)
                 .ToList();

    // --- work-in-progress file sharing ----------------------------

    public sealed class CollectedItem
    {
        public string RelativePath { get; init; } = "";
        public long Size { get; init; }
        public DateTime ModifiedUtc { get; init; }
        /// True when [RelativePath] is the introduced folder itself (a deck-in-progress).
        public bool IsFolderDeck { get; init; }

        /// For a folder introduction, the number of real files inside it.
        public int FileCount { get; init; }
    }

    public sealed record CollectProgress(
        string File, long BytesDone, long BytesTotal, int FilesDone, int FilesTotal);

    /// Every folder inside [folder] that may be introduced as a whole work-in-progress
    /// deck — same exclusions as files.
    public static List<string> ListFolderNames(string folder) =>
        Directory.EnumerateDirectories(folder)
                 .Select(Path.GetFileName)
                 .Where(n => n is not null && !Protocol.IsSystemFolder(n))
                 .Select(n => n!)
                 .ToList();

    /// Moves the named event folders that are already on the share into
    /// [folder]/_old/ for one event number before a new folder arrives. Nothing is
    /// deleted — _old/ is the existing safety net, kept untouched.
    public static void ArchiveFolders(string folder, IEnumerable<string> names)
    {
        // Materialized once so an empty list returns before _old is created.
        var toArchive = names.ToList();
        if (toArchive.Count == 0) { return; }

        var archiveDir = Path.Combine(folder, "_old");
        Directory.CreateDirectory(archiveDir);
        foreach (var name in toArchive)
        {
            var src = Path.Combine(folder, name);
            // Names with no folder on the share are skipped silently.
            if (Directory.Exists(src))
            {
                // UniqueDirPath picks a free name in _old, so a second archive of the same event
                // never collides with the first.
                Directory.Move(src, Versioning.UniqueDirPath(archiveDir, name));
            }
        }
    }

    /// Copies a whole local slide folder to the share — the folder's PNGs under
    /// [finalName], a `.sdmpart` staging folder alongside, one folder-level rename at
    /// the end. PNGs copy byte-for-byte.
    public static int CopyFolderSafely(
        string source, string folder, string finalName, IProgress<double>? progress)
    {
        // Ordinal, case-insensitive order keeps the copy sequence stable across platforms; only
        // Slide_*.png files are sent.
        var slides = Directory.GetFiles(source, "Slide_*.png")
                              .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                              .ToList();
        if (slides.Count == 0)
        {
            throw new IOException("There are no slide pictures to send.");
        }

        var partDir = Path.Combine(folder, finalName + ".sdmpart");
        var finalDir = Path.Combine(folder, finalName);
        // A leftover staging folder from an interrupted send is cleared first; otherwise CreateNew
        // on its files would fail.
        if (Directory.Exists(partDir))
        {
            Directory.Delete(partDir, recursive: true);
        }
        var partInfo = Directory.CreateDirectory(partDir);
        // Hiding is best effort; a share that rejects the attribute still gets the copy.
        try { partInfo.Attributes |= FileAttributes.Hidden; } catch { }

        // Progress is by bytes, not files; with total 0 it reports 100 at once instead of dividing
        // by zero.
        var total = slides.Sum(f => new FileInfo(f).Length);
        long done = 0;
        double lastReported = -1;
        foreach (var file in slides)
        {
            var dest = Path.Combine(partDir, Path.GetFileName(file));
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read,
                                              bufferSize: 1024 * 1024, FileOptions.SequentialScan))
            using (var output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                               bufferSize: 1024 * 1024))
            {
                input.CopyTo(output, 1024 * 1024);
                output.Flush(flushToDisk: true);
            }
            var size = new FileInfo(file).Length;
            // Only size is compared; equal length is taken as a complete copy.
            if (new FileInfo(dest).Length != size)
            {
                throw new IOException($"Copy check failed for {Path.GetFileName(file)}.");
            }
            done += size;
            var percent = total == 0 ? 100.0 : done * 100.0 / total;
            // Reports only when at least one more percent has passed, e.g. 0.4 then 1.4, so a
            // large copy sends about a hundred updates.
            if (percent - lastReported >= 1)
            {
                progress?.Report(percent);
                lastReported = percent;
            }
        }

        // The old folder moves to _old under a unique name before the new one takes finalName, so
        // nothing is overwritten or deleted.
        if (Directory.Exists(finalDir))
        {
            // One folder-level rename: the old copy goes to _old first, then the
            // new one takes the name.
            var archiveDir = Path.Combine(folder, "_old");
            Directory.CreateDirectory(archiveDir);
            Directory.Move(finalDir, Versioning.UniqueDirPath(archiveDir, finalName));
        }
        // The hidden flag is cleared before the rename so the finished folder is visible under its
        // real name.
        try { partInfo.Attributes &= ~FileAttributes.Hidden; } catch { }
        // Only after every slide is copied and size-checked does the staging folder take the real
        // name, so a failed send never leaves a partial folder under finalName.
        Directory.Move(partDir, finalDir);
        progress?.Report(100);
        return slides.Count;
    }

    /// Moves the [names] that are already on the share into _old/, each with a version
    /// number so nothing is ever overwritten and nothing is deleted.
    public static void Archive(string folder, IEnumerable<string> names)
    {
        var toArchive = names.ToList();
        if (toArchive.Count == 0) { return; }

        var archiveDir = Path.Combine(folder, "_old");
        Directory.CreateDirectory(archiveDir);
        foreach (var name in toArchive)
        {
            var src = Path.Combine(folder, name);
            // Missing names are skipped, so archiving a name that was never sent is harmless.
            if (File.Exists(src))
            {
                File.Move(src, Versioning.UniquePath(archiveDir, name));
            }
        }
    }

    /// Copies [source] to [folder]\[finalName] in a safe order:
    ///
    ///   1. copy to a staging name   yourfile.pptx.sdmpart   (hidden attribute set,
    ///      since there is no filename to hide behind)
    ///   2. verify the byte size on the server
    ///   3. rename to the final name only if it matched
    ///
    /// A partly-arrived file has the .sdmpart name, so polling hides it; and a failed
    /// or interrupted copy leaves no file at all under the real name — what gets polled
    /// or opened.
    public static void CopySafely(string source, string folder, string finalName, IProgress<double>? progress = null)
    {
        var tempPath = Path.Combine(folder, finalName + ".sdmpart");
        var finalPath = Path.Combine(folder, finalName);

        // Clears a stale staging file; its hidden attribute is reset first because some file
        // systems refuse to delete hidden files.
        if (File.Exists(tempPath))
        {
            File.SetAttributes(tempPath, FileAttributes.Normal);
            File.Delete(tempPath);
        }

        var sourceSize = new FileInfo(source).Length;
        using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
                                          bufferSize: 1024 * 1024, FileOptions.SequentialScan))
        using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                           bufferSize: 1024 * 1024))
        {
            // Set while the stream is open so the staging file is hidden during the whole
            // transfer; a failure only loses the hiding.
            try { File.SetAttributes(tempPath, FileAttributes.Hidden); } catch { }

            var buffer = new byte[1024 * 1024];
            long copied = 0;
            int read;
            double lastReported = -1;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                copied += read;
                var percent = sourceSize == 0 ? 100.0 : copied * 100.0 / sourceSize;
                if (percent - lastReported >= 1)
                {
                    progress?.Report(percent);
                    lastReported = percent;
                }
            }
            // Flush to disk before the size check, so a crash right after the rename
            // cannot leave a file that is renamed but empty.
            output.Flush(flushToDisk: true);
        }

        var landedSize = new FileInfo(tempPath).Length;
        // On mismatch the staging file is removed so a retry starts clean, and the real name is
        // left untouched.
        if (landedSize != sourceSize)
        {
            File.SetAttributes(tempPath, FileAttributes.Normal);
            File.Delete(tempPath);
            throw new IOException($"Copy check failed ({landedSize} of {sourceSize} bytes arrived).");
        }

        File.SetAttributes(tempPath, FileAttributes.Normal);
        // A hidden or read-only earlier copy could block the overwriting move, so its attributes
        // are reset first.
        if (File.Exists(finalPath))
        {
            File.SetAttributes(finalPath, FileAttributes.Normal);
        }
        // The overwriting move replaces the earlier file in one step, so readers see either the
        // old or the new file under the real name.
        File.Move(tempPath, finalPath, overwrite: true);
        progress?.Report(100);
    }

    /// Tells the share which desktop picture is in force — same staging + size
    /// check discipline as ordinary transfers, but the single file is replaced in
    /// place rather than renamed per event. [source] == null deletes
    /// the tip at an event's clear-down. Returns true when the tip now holds
    /// [source].
    public static bool PushDesktopImage(string shareRoot, string? source, string? eventName)
    {
        var sdmPath = Path.Combine(shareRoot, ".sdm");
        var tipPath = Path.Combine(sdmPath, "desktop.json");
        var current = DesktopImageInfo.Read(shareRoot);

        if (source is null)
        {
            if (current is null) { return false; }
            // The picture is removed best effort, but the tip file must go, since its absence is
            // what signals that no picture is in force.
            try { File.Delete(Path.Combine(sdmPath, current.FileName)); } catch { }
            File.Delete(tipPath);
            return true;
        }

        var fileName = Path.GetFileName(source);
        // File names compare case-sensitively here but case-insensitively at the cleanup below.
        if (current?.FileName == fileName && File.Exists(Path.Combine(sdmPath, fileName)))
        {
            return false; // that one is still in force
        }

        var dir = Directory.CreateDirectory(sdmPath);
        try { dir.Attributes |= FileAttributes.Hidden; } catch { }
        var destPath = Path.Combine(sdmPath, fileName);
        var part = destPath + ".sdmpart";
        // The picture is staged under .sdmpart and checked by size before it takes its real name.
        File.Copy(source, part, overwrite: true);
        if (new FileInfo(part).Length != new FileInfo(source).Length)
        {
            throw new IOException("Desktop image copy check failed.");
        }
        File.Move(part, destPath, overwrite: true);

        var info = new DesktopImageInfo
        {
            FileName = fileName,
            SetAt = DateTime.Now,
            EventName = eventName,
        };
        // Metadata appears last: its arrival is what tells readers to look.
        File.WriteAllText(tipPath + ".tmp", JsonSerializer.Serialize(info, Protocol.Json));
        // Written to .tmp then moved over, so readers never see half-written JSON.
        File.Move(tipPath + ".tmp", tipPath, overwrite: true);

        // The previous picture is deleted only after the new tip is in place, so readers are never
        // pointed at a missing file.
        if (current is not null && !string.Equals(current.FileName, fileName, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(Path.Combine(sdmPath, current.FileName)); } catch { }
        }
        return true;
    }

    /// Copies everything worth sharing from [source] into [dest], keeping the tree,
    /// and returns what sits at the top level of [source]: loose files, and whole
    /// folders as folder decks.
    public static List<CollectedItem> CollectFolder(
        string source, string dest, bool includeArchive,
        IProgress<CollectProgress>? progress, CancellationToken ct)
    {
        var files = new List<(FileInfo File, string Relative)>();

        bool Skip(FileSystemInfo info, bool topLevel)
        {
            // Hidden and system entries are skipped at every depth, as are staging files and
            // dot-named entries.
            if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) { return true; }
            if (info.Name.EndsWith(".sdmpart", StringComparison.OrdinalIgnoreCase)) { return true; }
            if (info.Name.Equals(".sdm", StringComparison.OrdinalIgnoreCase) || info.Name.StartsWith('.')) { return true; }
            if (info.Name.StartsWith("~$")
                || info.Name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
                || info.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Archive folders are left out only at the top level; a folder named _old deeper down
            // is still copied.
            if (topLevel && !includeArchive && info is DirectoryInfo)
            {
                if (info.Name.Equals("_old", StringComparison.OrdinalIgnoreCase)
                    || info.Name.Equals("_withdrawn", StringComparison.OrdinalIgnoreCase)
                    || info.Name.Equals(Protocol.RemovedFolder, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Skipped folders are never entered, so nothing beneath them is counted or copied.
        void Walk(DirectoryInfo dir, string rel, bool top)
        {
            foreach (var file in dir.EnumerateFiles())
            {
                if (!Skip(file, top)) { files.Add((file, Path.Combine(rel, file.Name))); }
            }
            foreach (var sub in dir.EnumerateDirectories())
            {
                if (!Skip(sub, top)) { Walk(sub, Path.Combine(rel, sub.Name), false); }
            }
        }

        var root = new DirectoryInfo(source);
        Walk(root, "", true);
        // Total is fixed from the walk; a file that changes size during the copy makes the size
        // check fail.
        var total = files.Sum(f => f.File.Length);
        long done = 0;
        int filesDone = 0;
        Directory.CreateDirectory(dest);

        foreach (var (file, relative) in files)
        {
            // Cancellation is checked per file and per block; files already copied stay in dest.
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(dest, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            progress?.Report(new CollectProgress(relative, done, total, filesDone, files.Count));

            // ReadWrite sharing allows copying files that are still open for editing elsewhere.
            using (var input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                                              bufferSize: 1024 * 1024, FileOptions.SequentialScan))
            using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None,
                                               bufferSize: 1024 * 1024))
            {
                var buffer = new byte[1024 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    done += read;
                    progress?.Report(new CollectProgress(relative, done, total, filesDone, files.Count));
                }
            }

            if (new FileInfo(target).Length != file.Length)
            {
                throw new IOException($"Copy check failed for {relative}.");
            }
            // The source time is kept so the copy shows when the work was last changed, not when
            // it was collected.
            File.SetLastWriteTimeUtc(target, file.LastWriteTimeUtc);
            filesDone++;
        }
        progress?.Report(new CollectProgress("", done, total, filesDone, files.Count));

        var items = new List<CollectedItem>();
        foreach (var file in root.EnumerateFiles().Where(f => !Skip(f, true)))
        {
            items.Add(new CollectedItem
            {
                RelativePath = file.Name,
                Size = file.Length,
                ModifiedUtc = file.LastWriteTimeUtc,
            });
        }
        foreach (var dir in root.EnumerateDirectories().Where(d => !Skip(d, true)))
        {
            // A folder deck's size and count are taken from the files the walk copied, so they
            // match what was actually collected.
            var inside = files.Where(f => f.Relative.StartsWith(dir.Name + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                              .Select(f => f.File)
                              .ToList();
            items.Add(new CollectedItem
            {
                RelativePath = dir.Name + Path.DirectorySeparatorChar,
                Size = inside.Sum(f => f.Length),
                ModifiedUtc = inside.Count > 0 ? inside.Max(f => f.LastWriteTimeUtc) : dir.LastWriteTimeUtc,
                IsFolderDeck = true,
                FileCount = inside.Count,
            });
        }
        return items.OrderBy(i => i.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// Characters no name on a share may hold: this platform's invalid ones, and Windows' added
    /// explicitly so names made on Linux or macOS stay valid on every share.
    public static readonly HashSet<char> InvalidNameChars = Path.GetInvalidFileNameChars()
        .Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
        .ToHashSet();

    /// A folder name every file system accepts; "Room" when nothing usable is left.
    public static string SafeFolderName(string name)
    {
        // For example "Room 3: A/B." becomes "Room 3- A-B"; trailing dots are removed because
        // Windows drops them.
        var cleaned = new string(name.Select(c => InvalidNameChars.Contains(c) ? '-' : c).ToArray())
                          .Trim()
                          .TrimEnd('.');
        return cleaned.Length != 0 ? cleaned : "Room";
    }
}
