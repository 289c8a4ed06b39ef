using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Sdm.Shared;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.Tests;

/// <summary>Settings and software updates, as the Settings and Update windows use them.</summary>
public class SettingsTests : TempHome
{
    /// <summary>
    /// Saving goes through ApplyConfig and is read back from disk, so the PIN has to survive the
    /// file, yet its digits never appear in it.
    /// </summary>
    [Fact]
    public void ThePinIsCheckedAfterASaveAndCanBeRemoved()
    {
        var cfg = S.Config.Clone();
        cfg.SetPin("2468");
        S.ApplyConfig(cfg);

        var saved = AppConfig.Load();
        Assert.True(saved.HasPin);
        Assert.True(saved.CheckPin("2468"));
        Assert.False(saved.CheckPin("2469"));
        Assert.False(saved.CheckPin(null));
        // Only the file's text is searched, so any stored form that hides the digits passes.
        Assert.DoesNotContain("2468", System.IO.File.ReadAllText(AppConfig.ConfigPath));

        saved.SetPin(null);
        Assert.False(saved.HasPin);
        // With no PIN set, every entry passes, so an unlocked app never blocks anyone.
        Assert.True(saved.CheckPin("anything"));
    }

    /// <summary>
    /// Each library folder keeps its own decks.db, so switching away shows an empty list and
    /// switching back reopens the first one. The chosen folder is also saved to config.
    /// </summary>
    [Fact]
    public async Task SwitchingTheLibraryFolderOpensThatFoldersList()
    {
        var room = AddRoom("Hall A");
        await Import(File("talk.txt"), room);
        var first = S.Config.LibraryFolder;

        var cfg = S.Config.Clone();
        cfg.LibraryFolder = Folder("other library");
        S.ApplyConfig(cfg);
        Assert.Empty(S.Decks);
        Assert.True(System.IO.File.Exists(Path.Combine(cfg.LibraryFolder, "decks.db")));

        cfg = S.Config.Clone();
        cfg.LibraryFolder = first;
        S.ApplyConfig(cfg);
        Assert.Equal("talk.txt", S.Decks.Single().FileName);
        Assert.Equal(first, AppConfig.Load().LibraryFolder);
    }

    [Fact]
    public void VersionsCompareByTheirNumbers()
    {
        // Parts compare as numbers, so 10 beats 9. A leading "v" and a "-beta" tail are ignored.
        Assert.True(Updates.IsNewer("2.10.0", "2.9.9"));
        Assert.True(Updates.IsNewer("v2.1.3-beta", "2.1.2"));
        // A missing part counts as no newer: "2.1" is not newer than "2.1.0".
        Assert.False(Updates.IsNewer("2.1", "2.1.0"));
        Assert.False(Updates.IsNewer("2.1.1", "2.1.2"));
        // An empty current version counts as older than any real one, while an unreadable latest
        // is not treated as newer.
        Assert.True(Updates.IsNewer("2.1.2", ""));
        Assert.False(Updates.IsNewer("nonsense", "0.0.1"));
    }

    /// <summary>An update folder served over HTTP on this machine.</summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener _http = new();
        public readonly Dictionary<string, byte[]> Files = new();
        public string Url { get; }

        public UpdateServer()
        {
            // Port 0 lets the OS pick a free port. The probe is stopped so HttpListener can take
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/updates/";
            probe.Stop();
            _http.Prefixes.Add(Url);
            _http.Start();
            _ = Task.Run(async () =>
            {
                while (_http.IsListening)
                {
                    var ctx = await _http.GetContextAsync();
                    // Only the last path segment is used, so the manifest's relative url
                    // "sdm-99.0.0.zip" maps straight to a key in Files.
                    var name = ctx.Request.Url!.AbsolutePath.Split('/').Last();
                    // Unknown names get a 404, which is how a test makes the check fail.
                    if (Files.TryGetValue(name, out var body)) await ctx.Response.OutputStream.WriteAsync(body);
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _http.Close();
    }

    /// <summary>
    /// By default the checksum is the file's real SHA-256 in hex. A caller passes sha only to make
    /// it disagree.
    /// </summary>
    static string Manifest(string version, byte[] file, string? sha = null) =>
        $$"""{ "version": "{{version}}", "notes": "Faster sends", "files": { "manager-win": { "url": "sdm-{{version}}.zip", "sha256": "{{sha ?? Convert.ToHexString(SHA256.HashData(file))}}", "size": {{file.Length}} } } }""";

    [Fact]
    public async Task TheUpdateCheckSaysWhetherANewerVersionIsOut()
    {
        using var server = new UpdateServer();
        var file = "the new version"u8.ToArray();
        // This is set on the live config without ApplyConfig, and the next check uses it as it
        // stands.
        S.Config.UpdateUrl = server.Url;

        server.Files["version.json"] = System.Text.Encoding.UTF8.GetBytes(Manifest("99.0.0", file));
        var newer = await S.Updater.CheckAsync();
        Assert.True(S.Updater.Available);
        Assert.Equal(("99.0.0", "Faster sends"), (newer.Latest, newer.Notes));
        Assert.Equal($"Version 99.0.0 is available (this is {UpdateService.Version}).", newer.Summary);
        // A check also publishes the latest version for the room clients.
        Assert.Equal("99.0.0", RoomVm.LatestRoomClientVersion);

        server.Files["version.json"] = System.Text.Encoding.UTF8.GetBytes(Manifest(UpdateService.Version, file));
        Assert.False((await S.Updater.CheckAsync()).Available);

        // With version.json gone, the check reports the failure in its Summary instead of
        // throwing, and the check time is still stamped.
        server.Files.Clear();
        var failed = await S.Updater.CheckAsync();
        Assert.False(failed.Available);
        Assert.StartsWith("Couldn't check for updates:", failed.Summary);
        Assert.NotNull(S.Config.LastUpdateCheck);
    }

    [Fact]
    public async Task TheDownloadIsCheckedAgainstItsChecksum()
    {
        using var server = new UpdateServer();
        var file = "the new version"u8.ToArray();
        server.Files["sdm-99.0.0.zip"] = file;
        S.Config.UpdateUrl = server.Url;
        var percents = new List<double>();

        server.Files["version.json"] = System.Text.Encoding.UTF8.GetBytes(Manifest("99.0.0", file));
        await S.Updater.CheckAsync();
        // DownloadAsync uses the manifest from the preceding CheckAsync. Progress must end at
        // exactly 100.
        var path = await S.Updater.DownloadAsync(new SyncProgress(percents.Add));
        Assert.Equal(file, System.IO.File.ReadAllBytes(path));
        Assert.Equal(100, percents.Last());

        // The checksum is well formed but isn't the file's, so the download must be rejected. A
        // null progress is allowed.
        server.Files["version.json"] = System.Text.Encoding.UTF8.GetBytes(Manifest("99.0.0", file, sha: new string('0', 64)));
        await S.Updater.CheckAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => S.Updater.DownloadAsync(null));
    }

    /// <summary>
    /// Progress&lt;T&gt; posts reports to a context and may run them late. This reports at once on
    /// the caller's thread, so percents is complete when asserted.
    /// </summary>
    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
