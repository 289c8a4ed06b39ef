using SlideDeckManager.Services;

namespace SlideDeckManager.Platform;

/// <summary>
/// Everything the slide deck manager does differently on Mac and on Windows. The rest of the
/// app (UI, send queue, room check, status…) runs unchanged on both: it talks to this interface.
/// </summary>
public interface IPlatform
{
    /// <summary>"Mac" or "Windows", for the log and the title bar.</summary>
    string Name { get; }

    /// <summary>"this Mac" / "this PC": word for the machine the app talks to, for the UI.</summary>
    string ThisComputer { get; }

    // ─── Shares (connect, local path, where they live) ───

    /// <summary>Connects to a share (SMB) as the service account.</summary>
    string? ConnectShare(string uncPath, string account, string? password, bool force);

    /// <summary>Disconnects the share (to reconnect with another account).</summary>
    void ForgetShare(string uncPath);

    /// <summary>Path of <paramref name="uncPath"/> on this computer (where you can read and write the folder).</summary>
    string LocalPath(string uncPath);

    /// <summary>Machine a path belongs to.</summary>
    string HostOf(string path);

    // ─── Credentials (service account and its password) ───

    /// <summary>Saves the password with the system's store: Keychain or Credential Locker.</summary>
    void SavePassword(string user, string password);

    /// <summary>Reads the saved password, or null if there's none.</summary>
    string? LoadPassword();

    /// <summary>Forgets the saved password.</summary>
    void DeletePassword();

    // ─── Slides ───

    /// <summary>Name of the presentation app, for the UI.</summary>
    string PresentationApp { get; }

    /// <summary>Whether Keynote is there on this computer.</summary>
    bool KeynoteAvailable { get; }

    /// <summary>Renders previews of the deck's slides into <paramref name="dir"/>; what was made goes in <paramref name="r"/>.</summary>
    void MakePreviews(string deckPath, string dir, PreviewResult r);

    /// <summary>
    /// Renders the deck's slides into &lt;paramref name="folder"/&gt; on a canvas of cw × ch and
    /// returns an int.
    /// </summary>
    int SlidesToCanvas(string deckPath, string folder, int cw, int ch);

    /// <summary>Writes the Keynote as .pptx or PDF.</summary>
    void KeynoteExport(string keyPath, string outPath, bool pdf);

    /// <summary>Closes the app's presentation, handing the files back before a send.</summary>
    void ShutdownPresentationApp();

    /// <summary>Size, length and poster of a video.</summary>
    VideoDetails ReadVideo(string path, string thumbBase);

    // ─── Operating system ───

    void OpenFile(string path);
    /// <summary>
    /// Shows the file in the system file browser instead of opening it.
    /// </summary>
    void RevealFile(string path);
    void OpenFolder(string path);

    /// <summary>Folder with the app's own settings.</summary>
    string AppDataFolder { get; }

    /// <summary>The only instance of the running platform.</summary>
    public static IPlatform Current { get; set; } = null!;
}

/// <summary>Size, length and poster of a video.</summary>
public sealed record VideoDetails(int Width, int Height, TimeSpan Duration, string? ThumbnailPath);
