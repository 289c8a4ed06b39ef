using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// The desktop picture in force for a share, at &lt;share root&gt;/.sdm/desktop.json, with the
/// picture beside it in .sdm. The Room Client offers it as the room machine's desktop.
/// </summary>
public sealed class DesktopImageInfo
{
    /// <summary>The picture's file name inside .sdm.</summary>
    public string FileName { get; set; } = "";
    public DateTime SetAt { get; set; }
    public string? EventName { get; set; }

    /// <summary>Null when there is none, it can't be read, or its file name isn't a bare name.</summary>
    public static DesktopImageInfo? Read(string shareRoot)
    {
        try
        {
            var path = Path.Combine(shareRoot, ".sdm", "desktop.json");
            var info = File.Exists(path) ? JsonSerializer.Deserialize<DesktopImageInfo>(File.ReadAllText(path), Protocol.Json) : null;
            return info != null && DeckInfo.IsPlainName(info.FileName) ? info : null;
        }
        catch { return null; }
    }
}
