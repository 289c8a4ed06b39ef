namespace SlideDeckManager.Models;

/// <summary>
/// Brushes must live on the UI thread. Models may be created on background threads,
/// so they resolve colours through these hooks rather than constructing brush
/// objects directly.
/// </summary>
public static class UiBrushes
{
    public static Func<string, object?> Resolve { get; set; } = _ => null;
    public static Func<string, object> FromHexResolver { get; set; } = _ => null!;

    public static object? Get(string key) => Resolve(key);
    /// <summary>
    /// A blank hex falls back to the same grey used for replaced decks.
    /// </summary>
    public static object FromHex(string? hex) => FromHexResolver(string.IsNullOrWhiteSpace(hex) ? "#5A626C" : hex!);
}
