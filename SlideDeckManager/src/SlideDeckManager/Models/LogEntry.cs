/*
 * Holds one activity log row: who did what, in which room, to which file, with an optional deck id
 * and a short weekday-and-time label.
 */
namespace SlideDeckManager.Models;

public sealed class LogEntry
{
    public long Id { get; set; }
    public DateTime Time { get; set; }
    public string Operator { get; set; } = "";
    public string Action { get; set; } = "";
    public string Room { get; set; } = "";
    public string File { get; set; } = "";
    public string Detail { get; set; } = "";
    public string? DeckId { get; set; }

    public string TimeText => Time.ToString("ddd HH:mm:ss");
}
