using System.Text.Json;

namespace Sdm.Shared;

// Small JSON file helpers: lenient load, atomic save,
// never throw on a bad or missing file.
public static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Loads a JSON file, returning a fresh <typeparamref name="T"/> on any failure.</summary>
    public static T Load<T>(string path) where T : new()
    {
        try
        {
            if (File.Exists(path))
            {
                var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
                return value ?? new T();
            }
        }
        catch (Exception)
        {
            // Fall through to a fresh instance.
        }
        return new T();
    }

    public static T? TryLoad<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Saves atomically via temp file + Replace/move, so a crash never corrupts settings.</summary>
    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Options));
        if (File.Exists(path))
        {
            // File.Replace only works when the target exists; a first save takes the Move branch
            // instead.
            File.Replace(temp, path, null);
        }
        else
        {
            File.Move(temp, path);
        }
    }
}

/// <summary>
/// Each file entry carries a SHA-256 hex string and a byte size, which a download can be checked
/// against.
/// </summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public Dictionary<string, UpdateFile> Files { get; set; } = new();
    public DateTime? Released { get; set; }
    public string? Notes { get; set; }
}

public sealed class UpdateFile
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
