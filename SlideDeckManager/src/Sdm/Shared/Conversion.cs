using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// PowerPoint conversion requested from the room PC.
///
/// The conversion folder holds short-lived hand-off files, all named by a random id:
///   {id}.key            - the Keynote deck as uploaded
///   {id}.request.json   - the conversion request
///   {id}.working        - written by the PC while it is converting
///   {id}.pptx           - the converted output
///   {id}.result.json    - either { ok:true } or { ok:false, error }
///
/// Lives in the shared folder, next to the decks.
/// </summary>
public static class Conversion
{
    public const string Folder = "convert";
    public const string Keynote = "keynote";

    /// <summary>
    /// Every path below sits under the share's hidden .sdm folder, so hand-off files never appear
    /// among the decks.
    /// </summary>
    public static string FolderIn(string share) => Path.Combine(share, ".sdm", Folder);

    public static string SourcePath(string share, string id) => Path.Combine(FolderIn(share), id + ".key");
    public static string RequestPath(string share, string id) => Path.Combine(FolderIn(share), id + ".request.json");
    public static string WorkingPath(string share, string id) => Path.Combine(FolderIn(share), id + ".working");
    public static string OutputPath(string share, string id) => Path.Combine(FolderIn(share), id + ".pptx");
    public static string ResultPath(string share, string id) => Path.Combine(FolderIn(share), id + ".result.json");

    /// <summary>Remove every hand-off file for one job. Best-effort.</summary>
    public static void CleanUp(string share, string id)
    {
        try
        {
            var folder = FolderIn(share);
            if (!Directory.Exists(folder)) return;
            // The pattern is the id plus a dot, so it also picks up stray .tmp files left by an
            // interrupted WriteJson for this job.
            foreach (var file in Directory.GetFiles(folder, id + ".*"))
            {
                // One locked file must not stop the rest from going; whatever is left is simply
                // not removed.
                try { File.Delete(file); } catch { }
            }
        }
        catch { }
    }

    /// <summary>Write JSON without ever leaving a half-finished file where a reader can see it.</summary>
    public static void WriteJson<T>(string path, T value)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Protocol.Json));
        // The move replaces the target in one step, so a reader polling for this path sees either
        // nothing, the old file or the complete new one.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, so a poller can treat
    /// "not there yet" and "garbled" alike.
    /// </summary>
    public static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Protocol.Json);
        }
        catch { return null; }
    }
}

/// <summary>What the room PC is asked to convert.</summary>
public sealed class ConversionRequest
{
    /// <summary>The hand-off files share this id; it is the file name on the share.</summary>
    public string Id { get; set; } = "";

    /// <summary>The deck's friendly name.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Defaults to the Keynote kind, so a request written without a kind still reads as a Keynote
    /// job.
    /// </summary>
    public string Kind { get; set; } = Conversion.Keynote;
    public DateTime RequestedAt { get; set; }
}

/// <summary>What the room PC reports back.</summary>
public sealed class ConversionResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }

    /// <summary>The room app that did the converting.</summary>
    public string? AppVersion { get; set; }

    public DateTime FinishedAt { get; set; }
}
