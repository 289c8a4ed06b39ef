using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Sdm.Shared;

/// <summary>
/// What the program and the Room Clients agree on: the JSON of the shared files, share paths,
/// the decks-folder listing, and the network side (UDP discovery, HTTP status, the SMB port as
/// "machine on"). The ports the program talks to and the machines its discovery probe goes to
/// are settings, each with an SDM_* environment override.
/// </summary>
public static class Protocol
{
    /// <summary>One instance for every shared file: camelCase written, any case read.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The datagram a Room Client answers with its RoomAnnouncement.</summary>
    public const string DiscoverProbe = "sdm-discover/1";
    public const string RemovedFolder = "_removed";

    public static int DiscoveryPort { get; set; } = Port("SDM_DISCOVERY_PORT", 47810);
    public static int StatusPort { get; set; } = Port("SDM_STATUS_PORT", 47811);
    public static int SmbPort { get; set; } = Port("SDM_SMB_PORT", 445);
    public static TimeSpan StatusTimeout { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Where the discovery probe goes; null means the broadcast addresses. SDM_DISCOVERY_TARGETS
    /// takes "127.0.0.2,127.0.0.3" or "host:port" entries.
    /// </summary>
    public static IReadOnlyList<IPEndPoint>? DiscoveryTargets { get; set; } =
        Environment.GetEnvironmentVariable("SDM_DISCOVERY_TARGETS") is { Length: > 0 } t
            ? t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(e => IPEndPoint.TryParse(e, out var ep) ? ep : null).OfType<IPEndPoint>()
                .Select(ep => ep.Port == 0 ? new IPEndPoint(ep.Address, DiscoveryPort) : ep).ToList()
            : null;

    static int Port(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var p) && p is > 0 and < 65536 ? p : fallback;

    static readonly HttpClient Http = new();

    /// <summary>"312 GB", "4.2 MB", "800 B" (base 1024).</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return Math.Max(bytes, 0) + " B";
        string[] units = { "KB", "MB", "GB", "TB" };
        double v = bytes;
        int u = -1;
        do { v /= 1024; u++; } while (v >= 1024 && u < units.Length - 1);
        return v.ToString(v < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + units[u];
    }

    /// <summary>"Room1-PC" from \\Room1-PC\Decks\Left; null for anything that isn't a share path.</summary>
    public static string? HostFromUnc(string? path) => Unc(path)?.Host;

    /// <summary>\\Room1-PC\Decks from \\Room1-PC\Decks\Left\a.pptx; null unless host and share are both there.</summary>
    public static string? ShareRootFromUnc(string? path) => Unc(path) is { Share: { Length: > 0 } share } u ? $@"\\{u.Host}\{share}" : null;

    static (string Host, string Share)? Unc(string? path)
    {
        var p = path?.Trim().Replace('/', '\\') ?? "";
        if (!p.StartsWith(@"\\") || p.StartsWith(@"\\?\") || p.StartsWith(@"\\.\")) return null;
        var parts = p[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 || p[2] == '\\' ? null : (parts[0], parts.Length > 1 ? parts[1] : "");
    }

    /// <summary>Names this program keeps for itself in a decks folder, and files that are never decks.</summary>
    public static bool IsSystemFolder(string name) =>
        name.StartsWith('.') || name.StartsWith("~$")
        || new[] { "_old", "_withdrawn", RemovedFolder, "$RECYCLE.BIN", "System Volume Information" }
            .Contains(name, StringComparer.OrdinalIgnoreCase);

    static bool Skipped(FileSystemInfo f) =>
        IsSystemFolder(f.Name) || f.Name.EndsWith(".sdmpart", StringComparison.OrdinalIgnoreCase)
        || f.Name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) || f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)
        || (OperatingSystem.IsWindows() && (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0);

    /// <summary>The files of a deck folder at every depth, not entering skipped folders (e.g. a dot-named cache).</summary>
    static IEnumerable<FileInfo> DeckFiles(DirectoryInfo dir) =>
        dir.EnumerateFiles().Where(i => !Skipped(i)).Concat(dir.EnumerateDirectories().Where(d => !Skipped(d)).SelectMany(DeckFiles));

    /// <summary>
    /// The decks in a folder, top level only, sorted by name: files, and folders of slides with
    /// their file count and total size. Used marks and added-in-room marks come from .sdm.
    /// Throws when the folder can't be read.
    /// </summary>
    public static List<RoomFile> ListDeckFolder(string folder)
    {
        var used = UsedDecks.Load(folder);
        var list = new List<RoomFile>();
        foreach (var entry in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            try
            {
                if (Skipped(entry)) continue;
                var f = new RoomFile { Name = entry.Name, ModifiedUtc = entry.LastWriteTimeUtc };
                if (entry is DirectoryInfo dir)
                {
                    var inside = DeckFiles(dir).ToList();
                    f.IsFolder = true;
                    f.FileCount = inside.Count;
                    f.Size = inside.Sum(i => i.Length);
                    if (inside.Count > 0) f.ModifiedUtc = inside.Max(i => i.LastWriteTimeUtc);
                }
                else f.Size = ((FileInfo)entry).Length;
                f.UsedAt = UsedDecks.Find(used, f)?.UsedAt;
                f.AddedInRoom = DeckInfo.Read(folder, f.Name)?.AddedInRoom == true;
                list.Add(f);
            }
            catch (IOException) { }   // gone or unreadable mid-listing
            catch (UnauthorizedAccessException) { }
        }
        return list.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Moves a deck into the folder's _removed, under a free name (X, X (2), …). Throws on failure.</summary>
    public static void MoveToRemoved(string folder, string name, bool isFolder)
    {
        if (!DeckInfo.IsPlainName(name)) throw new ArgumentException($"'{name}' isn't a plain deck name.", nameof(name));
        var removed = Directory.CreateDirectory(Path.Combine(folder, RemovedFolder)).FullName;
        string stem = isFolder ? name : Path.GetFileNameWithoutExtension(name), ext = isFolder ? "" : Path.GetExtension(name);
        var target = Path.Combine(removed, name);
        for (int n = 2; File.Exists(target) || Directory.Exists(target); n++) target = Path.Combine(removed, $"{stem} ({n}){ext}");
        if (isFolder) Directory.Move(Path.Combine(folder, name), target);
        else File.Move(Path.Combine(folder, name), target);
        DeckInfo.Delete(folder, name);
    }

    /// <summary>Whether the machine takes a connection on its file-sharing port. Never throws.</summary>
    public static async Task<bool> IsSmbReachableAsync(string host, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, SmbPort, cts.Token);
            return true;
        }
        catch { return false; }
    }

    /// <summary>The Room Client's report of itself, or null when none answers. Never throws.</summary>
    public static async Task<RoomStatus?> GetStatusAsync(string host)
    {
        try
        {
            var h = IPAddress.TryParse(host, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6 ? $"[{host}]" : host;
            using var cts = new CancellationTokenSource(StatusTimeout);
            using var reply = await Http.GetAsync($"http://{h}:{StatusPort}/status", cts.Token);
            if (!reply.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<RoomStatus>(await reply.Content.ReadAsStringAsync(cts.Token), Protocol.Json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Sends the probe to every discovery target (a few times: UDP can lose packets) and gathers
    /// the answers for listenFor. Address is filled in from where each answer came from.
    /// </summary>
    public static async Task<List<RoomAnnouncement>> DiscoverAsync(TimeSpan listenFor)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        var targets = DiscoveryTargets ?? BroadcastTargets();
        var probe = Encoding.UTF8.GetBytes(DiscoverProbe);
        var found = new Dictionary<string, RoomAnnouncement>();
        using var cts = new CancellationTokenSource(listenFor);
        _ = Task.Run(async () =>
        {
            foreach (var wait in new[] { 0, 500, 1000 })
            {
                await Task.Delay(wait);
                foreach (var t in targets) try { await udp.SendAsync(probe, t); } catch { }
            }
        });
        try
        {
            while (true)
            {
                var got = await udp.ReceiveAsync(cts.Token);
                try
                {
                    if (JsonSerializer.Deserialize<RoomAnnouncement>(got.Buffer, Json) is not { } a) continue;
                    a.Address = got.RemoteEndPoint.Address.ToString();
                    found[a.ClientId.Length > 0 ? a.ClientId : $"{a.Address}|{a.MachineName}|{a.Role}"] = a;
                }
                catch (JsonException) { }
            }
        }
        catch (OperationCanceledException) { }
        return found.Values.ToList();
    }

    static List<IPEndPoint> BroadcastTargets()
    {
        var list = new List<IPEndPoint> { new(IPAddress.Broadcast, DiscoveryPort) };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up))
            foreach (var a in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
            {
                var ip = a.Address.GetAddressBytes();
                var mask = a.IPv4Mask.GetAddressBytes();
                list.Add(new(new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray()), DiscoveryPort));
            }
        return list;
    }
}
