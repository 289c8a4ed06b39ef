using System.Diagnostics;
using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// The Windows half of self-update: a small helper script waits for this process to end, runs
/// the downloaded installer (.msi, .exe, or a .zip expanded over the program folder) and starts
/// the program again with --after-update. A marker file tells the next start that it followed an
/// update, since Windows may relaunch the program with no arguments.
/// </summary>
public static class WindowsSelfUpdate
{
    sealed record Marker(string FromVersion, string Installer, DateTime StartedAt);

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "SlideDeckManager");
    static string MarkerPath => Path.Combine(Folder, "pending-update.json");
    static string Version => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "";

    /// <summary>True when this start follows an update. Quick, and never throws.</summary>
    public static bool HandleStartup(string[] args)
    {
        bool updated = args.Contains("--after-update", StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(MarkerPath))
            {
                var m = JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerPath), Protocol.Json);
                if (m != null && DateTime.Now - m.StartedAt < TimeSpan.FromDays(1) && m.FromVersion != Version) updated = true;
                File.Delete(MarkerPath);
                if (m != null) try { File.Delete(m.Installer); File.Delete(m.Installer + ".cmd"); } catch { }
            }
        }
        catch { }
        return updated;
    }

    /// <summary>Starts the helper; the caller then closes the program. Windows only.</summary>
    public static void InstallAndRestart(string downloadedFile, string arguments)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Updates can only be installed this way on Windows. Install the new version by hand.");
        if (!File.Exists(downloadedFile)) throw new FileNotFoundException("The downloaded update is missing.", downloadedFile);
        Directory.CreateDirectory(Folder);
        File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new Marker(Version, downloadedFile, DateTime.Now), Protocol.Json));
        var install = Path.GetExtension(downloadedFile).ToLowerInvariant() switch
        {
            ".msi" => $"msiexec /i \"{downloadedFile}\" /passive /norestart",
            ".zip" => $"powershell -NoProfile -Command \"Expand-Archive -Force '{downloadedFile}' '{AppContext.BaseDirectory}'\"",
            _ => $"\"{downloadedFile}\" /SILENT /NORESTART",
        };
        var script = downloadedFile + ".cmd";
        File.WriteAllText(script, "@echo off\r\n"
            + $":wait\r\ntasklist /FI \"PID eq {Environment.ProcessId}\" | find \"{Environment.ProcessId}\" >nul && (timeout /t 1 >nul & goto wait)\r\n"
            + $"{install}\r\nstart \"\" \"{Environment.ProcessPath}\" --after-update {arguments}\r\ndel \"%~f0\"\r\n");
        _ = Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { CreateNoWindow = true, UseShellExecute = false })
            ?? throw new InvalidOperationException("The update helper couldn't be started.");
    }
}
