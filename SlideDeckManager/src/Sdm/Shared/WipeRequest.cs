using System.IO;
using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// A request for every machine wired to an event share to wipe itself.
///
/// Kept in the hidden .sdm folder, so it is invisible to the operator's own list of decks.
/// </summary>
public sealed class WipeRequest
{
    public const string FileName = "wipe.json";

    /// <summary>
    /// A fresh random id for each request lets a machine tell a new wipe from one it has already
    /// carried out.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both options default to true, so a request with those fields left out does the fullest wipe.
    /// </summary>
    public bool ResetSetup { get; set; } = true;
    public bool RestoreDesktop { get; set; } = true;

    /// <summary>Names who asked for the wipe.</summary>
    public string? RequestedBy { get; set; }

    public string? EventName { get; set; }

    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(3);

    /// <summary>
    /// Only a request made within <see cref="MaxAge"/>, and stamped no more than a day ahead,
    /// means anything.
    /// </summary>
    public bool IsCurrent =>
        RequestedAtUtc > DateTime.UtcNow - MaxAge && RequestedAtUtc < DateTime.UtcNow.AddDays(1);

    public static string PathIn(string decksFolder) => Path.Combine(decksFolder, ".sdm", FileName);

    public static WipeRequest? Read(string decksFolder)
    {
        try
        {
            var path = PathIn(decksFolder);
            return !File.Exists(path)
                ? null
                : JsonSerializer.Deserialize<WipeRequest>(File.ReadAllText(path), Protocol.Json);
        }
        catch { return null; }
    }

    public void Write(string decksFolder)
    {
        var sdm = Directory.CreateDirectory(Path.Combine(decksFolder, ".sdm"));
        // Unlike the other writers, this sets Hidden without a Windows check, and any failure is
        // ignored.
        try { sdm.Attributes |= FileAttributes.Hidden; } catch { }
        var path = PathIn(decksFolder);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Protocol.Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Empty the decks folder, keeping only the wipe request itself inside .sdm.
    ///
    /// Returns the entries that could not be removed, each as "name: why", and a count of
    /// the decks it did remove. Empty list means the folder is now empty.
    /// </summary>
    public static List<string> EmptyFolder(string decksFolder, out int removed)
    {
        removed = 0;
        var failed = new List<string>();
        if (!Directory.Exists(decksFolder)) return failed;

        // The full path is compared, ignoring case, so the request survives however the folder was
        // spelled.
        var keep = Path.GetFullPath(PathIn(decksFolder));

        // ToList takes a snapshot first, so deleting entries during the loop does not disturb the
        // enumeration.
        foreach (var entry in Directory.EnumerateFileSystemEntries(decksFolder).ToList())
        {
            var name = Path.GetFileName(entry);
            try
            {
                if (Directory.Exists(entry))
                {
                    if (name == ".sdm")
                    {
                        foreach (var inner in Directory.EnumerateFileSystemEntries(entry).ToList())
                        {
                            // Keeps the wipe request so other machines can still read it after
                            // this one has been emptied.
                            if (string.Equals(Path.GetFullPath(inner), keep, StringComparison.OrdinalIgnoreCase)) continue;
                            try { DeleteEntry(inner); }
                            catch (Exception ex) { failed.Add($"{name}/{Path.GetFileName(inner)}: {ex.Message}"); }
                        }
                        // The .sdm folder itself stays and is not counted, and its inner failures
                        // are already recorded.
                        continue;
                    }

                    DeleteEntry(entry);
                }
                else
                {
                    DeleteEntry(entry);
                }

                // Dot-files and the Windows folder junk fall away too, but are not "decks".
                if (!name.StartsWith('.') && !name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    removed++;
            }
            catch (Exception ex)
            {
                // A locked deck must not abort the sweep, but it must surface.
                failed.Add(name + ": " + ex.Message);
            }
        }

        return failed;
    }

    // Real folders are removed with their contents; a linked folder is removed as a link only.
    private static void DeleteEntry(string path)
    {
        // A reparse point is a symlink or junction; recursing into one would delete the target's
        // contents on another volume.
        if (Directory.Exists(path) && !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            // Clear read-only so a folder full of locked files still goes in one pass.
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
            // Throws if anything inside is locked, and EmptyFolder reports it as a failure for
            // this entry.
            Directory.Delete(path, recursive: true);
        }
        else if (Directory.Exists(path))
        {
            Directory.Delete(path); // removal removes the link only - never the target
        }
        else
        {
            try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
            File.Delete(path);      // a file, or a link to one - only the link goes
        }
    }
}
