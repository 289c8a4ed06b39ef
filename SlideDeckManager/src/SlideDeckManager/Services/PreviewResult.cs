namespace SlideDeckManager.Services;

/// <summary>
/// What a preview run found, filled on the preview thread and copied into the deck on the UI
/// thread. No success path sets State, so it starts as "Ready"; anything else is a message.
/// </summary>
public sealed class PreviewResult
{
    public string State { get; set; } = "Ready";
    public List<string> Warnings { get; set; } = new();
    public string Info { get; set; } = "";
    public double Aspect { get; set; }
    public int SlideCount { get; set; }
    /// <summary>"" when there is no embedded media, matching Deck.MediaInfo.</summary>
    public string Media { get; set; } = "";
    public string? ConvertedPath { get; set; }
}
