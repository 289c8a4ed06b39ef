using System.Security.Cryptography;
using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// Software updates: the download server's version.json (an UpdateManifest, one version for the
/// whole suite, a file per component) and the checked download of a component's file.
/// </summary>
public static class Updates
{
    public const string DefaultBase = "https://updates.example/deckman/";
    public const string ManifestName = "version.json";
    /// <summary>How often the automatic check runs: every few hours.</summary>
    public static readonly TimeSpan AutoInterval = TimeSpan.FromHours(4);

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>The update folder as a base URL ending in "/"; blank gives the default.</summary>
    public static string NormaliseBase(string? baseUrl)
    {
        var b = baseUrl?.Trim() ?? "";
        if (b.Length == 0) return DefaultBase;
        if (!b.Contains("://")) b = "https://" + b;
        return b.EndsWith('/') ? b : b + "/";
    }

    /// <summary>True when candidate is a later version than current ("v2.1.3-beta" reads as 2.1.3; unreadable is 0.0.0).</summary>
    public static bool IsNewer(string? candidate, string? current)
    {
        static int[] Parse(string? v)
        {
            var digits = (v ?? "").Trim().TrimStart('v', 'V').Split('-', '+')[0].Split('.');
            var parts = new int[Math.Max(3, digits.Length)];
            for (int i = 0; i < digits.Length; i++)
            {
                if (!int.TryParse(digits[i], out parts[i])) { Array.Clear(parts); break; }
            }
            return parts;
        }
        int[] a = Parse(candidate), b = Parse(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>Reads version.json. Never throws: a failure comes back as Error.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(string? baseUrl, string component, string currentVersion)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var json = await Http.GetStringAsync(NormaliseBase(baseUrl) + ManifestName, cts.Token);
            var m = JsonSerializer.Deserialize<UpdateManifest>(json, Protocol.Json) ?? throw new InvalidDataException("version.json is empty.");
            var file = m.Files.FirstOrDefault(f => string.Equals(f.Key, component, StringComparison.OrdinalIgnoreCase)).Value;
            return new UpdateCheckResult
            {
                Current = currentVersion, Latest = m.Version, Notes = m.Notes, File = file,
                Available = file != null && IsNewer(m.Version, currentVersion),
            };
        }
        catch (Exception e)
        {
            return new UpdateCheckResult { Current = currentVersion, Error = e is OperationCanceledException ? "the update server didn't answer" : e.Message };
        }
    }

    /// <summary>
    /// Downloads a component's file into folder, reporting percent done, and returns its path.
    /// Throws when the download fails or its size or SHA-256 isn't the one version.json gives.
    /// </summary>
    public static async Task<string> DownloadAsync(string? baseUrl, UpdateFile file, string folder, IProgress<double>? progress)
    {
        var url = new Uri(new Uri(NormaliseBase(baseUrl)), file.Url);
        var path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath)));
        using var reply = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        reply.EnsureSuccessStatusCode();
        long total = file.Size > 0 ? file.Size : reply.Content.Headers.ContentLength ?? 0, done = 0;
        using var sha = SHA256.Create();
        await using (var input = await reply.Content.ReadAsStreamAsync())
        await using (var output = File.Create(path + ".part"))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                sha.TransformBlock(buffer, 0, read, null, 0);
                done += read;
                if (total > 0) progress?.Report(Math.Min(100, done * 100.0 / total));
            }
        }
        sha.TransformFinalBlock([], 0, 0);
        if (file.Size > 0 && done != file.Size)
            throw new InvalidDataException($"The download is {done} bytes, not the {file.Size} the update server lists.");
        if (!string.Equals(Convert.ToHexString(sha.Hash!), file.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The download doesn't match its SHA-256 checksum, so it wasn't installed.");
        File.Move(path + ".part", path, overwrite: true);
        return path;
    }

    /// <summary>A folder in the temp folder for downloads, created if need be.</summary>
    public static string TempFolder(string appName) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), appName + "-update")).FullName;
}

/// <summary>What an update check found.</summary>
public sealed class UpdateCheckResult
{
    public string Current { get; init; } = "";
    /// <summary>The version on the server; null when the check failed.</summary>
    public string? Latest { get; init; }
    public bool Available { get; init; }
    public string? Notes { get; init; }
    /// <summary>This component's download, or null when there is none.</summary>
    public UpdateFile? File { get; init; }
    /// <summary>Null when the check worked.</summary>
    public string? Error { get; init; }

    public string Summary =>
        Error != null ? $"Couldn't check for updates: {Error}"
        : Available ? $"Version {Latest} is available (this is {Current})."
        : Updates.IsNewer(Latest, Current) ? $"Version {Latest} is out, but there is no download for this computer yet."
        : $"You have the latest version ({Current}).";
}
