// Stand-in for the Room Client on one room machine, for trying the program on one computer. It is
// bound to one loopback address (127.0.0.2, 127.0.0.3 …): its share \\<address>\Decks is the
// folder $SDM_SHARES/<address>/Decks (default /srv/sdm-shares), as stubs/macos/mount_smbfs mounts
// it. It answers discovery and status, listens on the SMB port while it runs (the machine is on),
// carries out wipe requests, converts Keynote hand-offs with soffice (--keynote), marks files
// added in its folder, and takes typed commands for what its operator does.
//
//   dotnet run --project stubs/RoomClient -- --address 127.0.0.2 --room "Hall A" [--backup] [--keynote] [--no-powerpoint]
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Sdm.Shared;

const string Version = "2.1.2";
string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? "";
var address = IPAddress.Parse(Arg("--address") is { Length: > 0 } a ? a : "127.0.0.2");
bool backup = args.Contains("--backup"), keynote = args.Contains("--keynote"), powerPoint = !args.Contains("--no-powerpoint");
var machine = Path.Combine(Environment.GetEnvironmentVariable("SDM_SHARES") ?? "/srv/sdm-shares", address.ToString());
var folder = Directory.CreateDirectory(Path.Combine(machine, "Decks")).FullName;
var sharePath = $@"\\{address}\Decks";

// What this machine keeps between runs: its id, pairing code, room name and last wipe.
var statePath = Path.Combine(machine, ".roomclient.json");
var state = JsonFile.Load<ClientState>(statePath);
if (state.ClientId.Length == 0) state.ClientId = Guid.NewGuid().ToString("N");
if (state.PairCode.Length == 0) state.PairCode = Random.Shared.Next(1000, 10000).ToString();
if (Arg("--room") is { Length: > 0 } room) { state.RoomName = room; state.SetupComplete = true; }
JsonFile.Save(statePath, state);
DateTime? refreshRequestedAt = null;
var lockObj = new object();

Console.WriteLine($"Room Client stand-in {Version}: {state.RoomName} ({(backup ? "backup" : "main")} machine) at {sharePath}");
Console.WriteLine($"Folder {folder}. Pairing code {state.PairCode}.");
Console.WriteLine("Commands: used <name>, unused <name>, refresh, rename <room name>, quit");

RoomAnnouncement Announcement() => new()
{
    ClientId = state.ClientId, RoomName = state.RoomName, MachineName = "room-" + address, Version = Version,
    Role = backup ? RoomRoles.Backup : RoomRoles.Main, SharePath = state.SetupComplete ? sharePath : "",
    PairCode = state.PairCode, SetupComplete = state.SetupComplete, PowerPoint = powerPoint,
    PowerPointVersion = powerPoint ? "16.0" : null, Platform = "linux-x64",
};

RoomStatus Status()
{
    var drive = new DriveInfo(folder);
    var an = Announcement();
    return new RoomStatus
    {
        ClientId = an.ClientId, RoomName = an.RoomName, MachineName = an.MachineName, SharePath = an.SharePath,
        DecksFolder = folder, Version = Version, Role = an.Role, SetupComplete = an.SetupComplete,
        FreeBytes = drive.AvailableFreeSpace, TotalBytes = drive.TotalSize, PowerPoint = powerPoint,
        PowerPointVersion = an.PowerPointVersion, Platform = an.Platform, Keynote = keynote,
        Files = Protocol.ListDeckFolder(folder), Converts = keynote ? [Conversion.Keynote] : [],
        RefreshRequestedAt = refreshRequestedAt,
    };
}

// Discovery: answer the probe with this machine's announcement.
var udp = new UdpClient(new IPEndPoint(address, Protocol.DiscoveryPort));
_ = Task.Run(async () =>
{
    while (true)
    {
        var got = await udp.ReceiveAsync();
        if (Encoding.UTF8.GetString(got.Buffer) == Protocol.DiscoverProbe)
            await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(Announcement(), Protocol.Json), got.RemoteEndPoint);
    }
});

// Status: GET /status.
var http = new HttpListener();
http.Prefixes.Add($"http://{address}:{Protocol.StatusPort}/");
http.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var ctx = await http.GetContextAsync();
        try
        {
            if (ctx.Request.Url?.AbsolutePath != "/status") { ctx.Response.StatusCode = 404; continue; }
            var body = JsonSerializer.SerializeToUtf8Bytes(Status(), Protocol.Json);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
        }
        catch (Exception e) { Console.WriteLine("Status failed: " + e.Message); ctx.Response.StatusCode = 500; }
        finally { ctx.Response.Close(); }
    }
});

// The machine is on while something answers on its file-sharing port.
var smb = new TcpListener(address, Protocol.SmbPort);
smb.Start();
// A real SMB server speaks the file-sharing protocol on this port, whereas this listener accepts
// each connection and closes it at once. Only the port being open is imitated, while the share
// itself is the local folder.
_ = Task.Run(async () => { while (true) (await smb.AcceptTcpClientAsync()).Dispose(); });

// The watcher: wipes, Keynote hand-offs, files added in the room, answered refresh requests.
var firstSeen = new Dictionary<string, DateTime>();
var converting = new HashSet<string>();
DateTime? answered = null;
_ = Task.Run(async () =>
{
    while (true)
    {
        try { lock (lockObj) Watch(); } catch (Exception e) { Console.WriteLine("Watcher: " + e.Message); }
        await Task.Delay(500);
    }
});

void Watch()
{
    if (WipeRequest.Read(folder) is { IsCurrent: true } wipe && wipe.Id != state.LastWipeId)
    {
        var failed = WipeRequest.EmptyFolder(folder, out var removed);
        if (wipe.ResetSetup) state.SetupComplete = false;
        state.LastWipeId = wipe.Id;
        JsonFile.Save(statePath, state);
        File.Delete(WipeRequest.PathIn(folder));
        Console.WriteLine($"Wiped by {wipe.RequestedBy}: {removed} removed, {failed.Count} left"
            + (wipe.ResetSetup ? "; back to setup (start again with --room to set it up)" : ""));
    }

    var convert = Conversion.FolderIn(folder);
    if (keynote && Directory.Exists(convert))
        foreach (var request in Directory.GetFiles(convert, "*.request.json"))
        {
            var id = Path.GetFileName(request)[..^".request.json".Length];
            if (File.Exists(Conversion.ResultPath(folder, id)) || !converting.Add(id)) continue;
            File.WriteAllText(Conversion.WorkingPath(folder, id), DateTime.UtcNow.ToString("o"));
            Console.WriteLine($"Converting {Conversion.ReadJson<ConversionRequest>(request)?.Name ?? id} to PowerPoint…");
            _ = Task.Run(() => ConvertKeynote(id));
        }

    foreach (var f in Protocol.ListDeckFolder(folder))
    {
        if (DeckInfo.Read(folder, f.Name) != null) { firstSeen.Remove(f.Name); continue; }
        if (!firstSeen.TryAdd(f.Name, DateTime.Now) && DateTime.Now - firstSeen[f.Name] > TimeSpan.FromSeconds(15))
        {
            DeckInfo.Write(folder, new DeckInfo { Name = f.Name, AddedInRoom = true, AddedOn = "room-" + address, AddedAt = DateTime.Now, SentBy = "Added in room" });
            Console.WriteLine($"Added in the room: {f.Name}");
        }
    }

    if (refreshRequestedAt != null && answered != refreshRequestedAt && SyncManifest.Read(folder) is { } m && m.ForRequest == refreshRequestedAt)
    {
        answered = refreshRequestedAt;
        Console.WriteLine($"Refresh answered by {m.Operator}: {m.Decks.Count} decks, {string.Join("; ", m.Actions.DefaultIfEmpty("nothing to do"))}");
    }
}

void ConvertKeynote(string id)
{
    var work = Directory.CreateTempSubdirectory("roomclient-").FullName;
    var result = new ConversionResult { FinishedAt = DateTime.UtcNow };
    try
    {
        var psi = new ProcessStartInfo("soffice") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var x in new[] { $"-env:UserInstallation=file://{work}/profile", "--headless", "--convert-to", "pptx", "--outdir", work, Conversion.SourcePath(folder, id) })
            psi.ArgumentList.Add(x);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        var made = Path.Combine(work, id + ".pptx");
        if (!File.Exists(made)) throw new IOException(output.Trim().Length > 0 ? output.Trim().Split('\n')[^1] : "soffice couldn't read the deck");
        File.Move(made, Conversion.OutputPath(folder, id), true);
        result.Ok = true;
        result.AppVersion = "LibreOffice (Keynote stand-in)";
    }
    catch (Exception e) { result.Error = e.Message; }
    result.FinishedAt = DateTime.UtcNow;
    Conversion.WriteJson(Conversion.ResultPath(folder, id), result);
    Console.WriteLine(result.Ok ? $"Converted {id}" : $"Conversion of {id} failed: {result.Error}");
    try { Directory.Delete(work, true); } catch { }
}

// The operator's commands.
while (Console.ReadLine() is { } line)
{
    var (cmd, rest) = (line.Split(' ', 2)[0], line.Contains(' ') ? line.Split(' ', 2)[1].Trim() : "");
    lock (lockObj)
    {
        switch (cmd)
        {
            case "used" when Protocol.ListDeckFolder(folder).FirstOrDefault(f => f.Name.Equals(rest, StringComparison.OrdinalIgnoreCase)) is { } f:
                UsedDecks.Mark(folder, [f]); Console.WriteLine($"Marked {f.Name} as used"); break;
            case "unused": UsedDecks.Return(folder, [rest]); Console.WriteLine($"Unmarked {rest}"); break;
            case "refresh": refreshRequestedAt = DateTime.UtcNow; Console.WriteLine("Refresh list asked for"); break;
            case "rename" when rest.Length > 0: state.RoomName = rest; JsonFile.Save(statePath, state); Console.WriteLine($"Room renamed to {rest}"); break;
            case "quit": return;
            default: Console.WriteLine($"Not understood: {line}"); break;
        }
    }
}
await Task.Delay(Timeout.Infinite);   // no console: run until stopped

sealed class ClientState
{
    public string ClientId { get; set; } = "";
    public string PairCode { get; set; } = "";
    public string RoomName { get; set; } = "";
    public bool SetupComplete { get; set; }
    public string? LastWipeId { get; set; }
}
