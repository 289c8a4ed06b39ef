using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SlideDeckManager.Models;

/// <summary>One room machine — possibly a main/backup pair.</summary>
public sealed class RoomConfig
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Colour { get; set; } = "#4C8DFF";
    /// <summary>UNC path to the Decks folder on the room machine, e.g. \\Room1-PC\Decks</summary>
    public string  Path { get; set; } = "";
    /// <summary>Folder name inside the Decks folder, e.g. "Room1-LeftScreen"</summary>
    public string  Subfolder { get; set; } = "";
    /// <summary>Backup machine's Decks folder. Empty when there's no backup.</summary>
    public string  BackupPath { get; set; } = "";
    /// <summary>
    /// Whitespace-only counts as no backup. BackupDestination uses the same test, so the two always
    /// agree.
    /// </summary>
    public bool    HasBackup => !string.IsNullOrWhiteSpace(BackupPath);
    /// <summary>"16:9"|"16:10"|"4:3"|"21:9"|"Any"</summary>
    public string Aspect { get; set; } = "16:9";
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// "auto" (default): PowerPoint if the room reports one, else PNG slides.
    /// "pptx": always send as a PowerPoint file (real video/animation).
    /// "images": always send as PNG slides (works anywhere; video/animation do not).
    /// </summary>
    public string Playback { get; set; } = "auto"; // auto | pptx | images
    /// <summary>
    /// Client IDs of the main and backup machines, as reported when the room was added.
    /// </summary>
    public string? ClientId { get; set; }
    public string? BackupClientId { get; set; }

    public static readonly string[] Palette = { "#4C8DFF", "#2FB679", "#E6A23C", "#E5484D", "#A970FF", "#20B8CD", "#F06BA8", "#8CC63F", "#FF7A45", "#9AA3AE" };

    /// <summary>(role, destination folder) pairs to send to.</summary>
    public IEnumerable<(string Role, string Destination)> Destinations()
    {
        yield return ("primary", PrimaryDestination);
        if (BackupDestination is { } b) yield return ("backup", b);
    }

    public string PrimaryDestination => Combine(Path, Subfolder);
    public string? BackupDestination
        => string.IsNullOrWhiteSpace(BackupPath) ? null : Combine(BackupPath, Subfolder);

    /// <summary>
    /// Trailing backslashes are trimmed so root and folder join with one separator, e.g.
    /// \\Room1-PC\Decks\ + \Left\ gives \\Room1-PC\Decks\Left. An empty subfolder gives just the
    /// root.
    /// </summary>
    private static string Combine(string root, string sub) =>
        string.IsNullOrWhiteSpace(sub) ? root.TrimEnd('\\') : System.IO.Path.Combine(root.TrimEnd('\\'), sub.Trim('\\'));

    /// <summary>
    /// Width over height. "16:9" is 1.777… and "16:10" is 1.6. "Any" or any unknown value gives
    /// null, which turns off the mismatch warning in Deck.
    /// </summary>
    public double? AspectValue => Aspect switch
    {
        "16:9"  => 1920.0 / 1080,
        "16:10" => 1920.0 / 1200,
        "4:3"   => 4.0 / 3,
        "21:9"  => 21.0 / 9,
        _       => null
    };

    public override string ToString() => Name;
}
