/*
 * Replaces the running macOS app bundle with one from a downloaded zip. InstallAsync finds the
 * bundle from the process path and checks that its parent folder is writable. It then expands the
 * zip into a temp folder with ditto, finds the new bundle, writes a bash script from
 * BuildSwapScript and starts it detached under nohup. The script waits for this process to exit,
 * so the app must quit after InstallAsync returns. It moves the old bundle aside, copies the new
 * one in, restores the backup if that copy fails, and reopens the app with --after-update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SlideDeckManager.App;

/// <summary>macOS half of self-update.</summary>
public static class ManagerMacUpdate
{
    public const string AppName = "Slide Deck Manager.app";

    /// <summary>The bundle this copy is running from, or null when it isn't one.</summary>
    public static string? AppBundlePath
    {
        get
        {
            var exe = Environment.ProcessPath;
            // The executable sits at X.app/Contents/MacOS/exe, so going three folders up reaches
            // the bundle. For example, /Applications/Slide Deck Manager.app/Contents/MacOS/app
            // gives /Applications/Slide Deck Manager.app.
            var macOS = exe == null ? null : Path.GetDirectoryName(exe);            // Contents/MacOS
            var contents = macOS == null ? null : Path.GetDirectoryName(macOS);     // Contents
            var bundle = contents == null ? null : Path.GetDirectoryName(contents); // the .app
            return bundle != null && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                ? bundle : null;
        }
    }

    public static async Task InstallAsync(string downloadedZip)
    {
        var target = AppBundlePath
            ?? throw new IOException("Slide Deck Manager isn't running from an app bundle, so it can't update itself. Install the new version by hand instead.");
        var parent = Path.GetDirectoryName(target)!;

        // The script moves and recreates the bundle inside this parent folder, so write access
        // there is what the swap needs.
        if (!CanWrite(parent))
            throw new IOException(parent + " can't be written to by this user, so Slide Deck Manager can't update itself. Install the new version by hand instead.");

        var work = Path.Combine(Path.GetTempPath(), "SlideDeckManager-update-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        Directory.CreateDirectory(work);

        // ditto keeps bundle structure, permissions and symlinks; unzip doesn't
        var (code, err) = await RunAsync("/usr/bin/ditto", "-x", "-k", downloadedZip, work);
        if (code != 0)
            throw new IOException("Couldn't unzip the update: " + err.Trim());

        // Searches every depth and takes the first folder whose name matches AppName exactly.
        var newApp = Directory.GetDirectories(work, "*.app", SearchOption.AllDirectories)
                         .FirstOrDefault(d => Path.GetFileName(d) == AppName)
                     ?? throw new IOException("The update doesn't contain Slide Deck Manager.app.");

        var script = Path.Combine(work, "swap.sh");
        File.WriteAllText(script, BuildSwapScript(Environment.ProcessId, target, newApp, work));
        await RunAsync("/bin/chmod", "+x", script);

        // fire and forget: the script has to outlive this process
        Process.Start(new ProcessStartInfo("/usr/bin/nohup")
        {
            UseShellExecute = false,
            WorkingDirectory = work,
            ArgumentList = { "/bin/bash", script },
        });
    }

    /// <summary>
    /// kill -0 polls up to 240 times at 0.5 s, about two minutes, then carries on even if the
    /// process is still alive. CRLF is turned into LF so bash never sees stray carriage returns.
    /// </summary>
    public static string BuildSwapScript(int pid, string target, string newApp, string work) => $"""
        #!/bin/bash
        # Waits for Slide Deck Manager to quit, replaces it and reopens it.
        PATH="/usr/bin:/bin:/usr/sbin:/sbin"
        PID={pid}
        for i in $(seq 1 240); do kill -0 "$PID" 2>/dev/null || break; sleep 0.5; done
        TARGET={Quote(target)}
        NEW={Quote(newApp)}
        BACKUP="$TARGET.previous"
        rm -rf "$BACKUP"
        mv "$TARGET" "$BACKUP" || exit 1
        if ditto "$NEW" "$TARGET"; then
          xattr -cr "$TARGET" 2>/dev/null
          codesign --force --deep --sign - "$TARGET" 2>/dev/null
          rm -rf "$BACKUP"
        else
          rm -rf "$TARGET"; mv "$BACKUP" "$TARGET"
        fi
        open "$TARGET" --args --after-update
        rm -rf {Quote(work)}

        """.Replace("\r\n", "\n");

    /// <summary>
    /// Wraps the value in single quotes so the shell expands nothing, and turns each embedded quote
    /// into '\''. For example, O'Neil becomes 'O'\''Neil'.
    /// </summary>
    private static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>Writing and deleting a probe file is a cheap test of the folder.</summary>
    private static bool CanWrite(string folder)
    {
        try
        {
            // The process id in the name keeps probes from separate instances apart, and any
            // exception while writing or deleting counts as not writable.
            var probe = Path.Combine(folder, ".sdm-write-test-" + Environment.ProcessId);
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    private static async Task<(int Exit, string Stderr)> RunAsync(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var p = Process.Start(start)!;
        // Stderr reading starts before stdout is awaited, so neither pipe can fill up and stall
        // the child process.
        var err = p.StandardError.ReadToEndAsync();
        await p.StandardOutput.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, await err);
    }
}
