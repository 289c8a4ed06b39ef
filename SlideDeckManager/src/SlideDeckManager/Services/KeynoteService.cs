using System.Runtime.InteropServices;
using Sdm.Shared;
using SlideDeckManager.Models;
using SlideDeckManager.Platform;

namespace SlideDeckManager.Services;

/// <summary>
/// Converts Keynote decks to PowerPoint. When this computer has Keynote the
/// conversion runs here; otherwise the .key file is copied as it is to the
/// share of a room whose Room Client declared Keynote among its conversion
/// capabilities, and the resulting .pptx is copied back next to the original.
/// After that the deck goes through the usual preview pipeline.
/// </summary>
public sealed class KeynoteService
{
    public const string FailedPrefix = "Keynote conversion failed";
    public const string NoConverterState =
        "Waiting for a Mac with Keynote. Run the Room Client on a Mac " +
        "that has Keynote installed (it can be a spare Mac added as a room " +
        "and switched off for sending).";

    private readonly AppState _s;
    private readonly UiTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private bool _busy;

    public KeynoteService(AppState s)
    {
        _s = s;
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
    }

    /// <summary>A Keynote deck still waiting for its conversion to
    /// PowerPoint.</summary>
    public static bool IsWaiting(Deck d) =>
        d.Kind == "keynote"
        && !d.AddedInRoom
        && d.ConvertedPath is null
        && !d.PreviewState.StartsWith(FailedPrefix);

    /// <summary>Online rooms that can convert Keynote: main first, then backup.
    /// Converting locally is tried first by the caller.</summary>
    public IEnumerable<(string root, string name)> Converters()
    {
        foreach (var r in _s.Rooms)
        {
            var cfg = _s.Config.Room(r.Id);
            if (cfg is null) continue;
            if (r.Online == true && r.Client?.Converts?.Contains(Conversion.Keynote) == true
                && !string.IsNullOrWhiteSpace(cfg.Path))
                yield return (SharePaths.Local(cfg.Path), cfg.Name + (cfg.HasBackup ? " (main)" : ""));
            if (r.BackupOnline == true && r.BackupClient?.Converts?.Contains(Conversion.Keynote) == true
                && cfg.HasBackup)
                yield return (SharePaths.Local(cfg.BackupPath), cfg.Name + " (backup)");
        }
    }

    private async Task TickAsync()
    {
        // The timer keeps firing every 5 seconds; _busy stops a slow conversion from overlapping
        // with the next tick.
        if (_busy) return;
        // Replaced decks and decks already in the preview pipeline are left out.
        var waiting = _s.Decks
            .Where(d => IsWaiting(d)
                        && d.Status != DeckStatus.Replaced
                        && d.PreviewState is not ("Pending" or "Working"))
            .ToList();
        if (waiting.Count == 0) return;

        // A local Keynote always takes priority, and a remote room is never used while it is
        // present.
        if (IPlatform.Current.KeynoteAvailable)
        {
            var localDeck = waiting.OrderBy(d => d.ImportedAt).First();
            _busy = true;
            try { await ConvertLocallyAsync(localDeck); }
            finally { _busy = false; }
            return;
        }

        var conv = Converters().FirstOrDefault();
        if (conv.root is null)
        {
            // Only decks not already showing the message are updated, so idle ticks leave
            // unchanged state alone.
            foreach (var d in waiting.Where(d => d.PreviewState != NoConverterState))
                d.PreviewState = NoConverterState;
            return;
        }

        // Only the oldest waiting deck is handled per tick; the rest wait for later ticks.
        var deck = waiting.OrderBy(d => d.ImportedAt).First();
        _busy = true;
        try { await ConvertAsync(deck, conv.root, conv.name); }
        finally { _busy = false; }
    }

    /// <summary>Conversion on this very Mac — Keynote here, the file created
    /// in the deck's own folder, no copy through a share and no second
    /// computer involved.</summary>
    private async Task ConvertLocallyAsync(Deck deck)
    {
        deck.PreviewState = "Converting to PowerPoint in Keynote on this Mac…";
        var target = Path.Combine(Path.GetDirectoryName(deck.LibraryPath)!,
                                  Path.GetFileNameWithoutExtension(deck.FileName) + ".pptx");
        string? error = null;
        try
        {
            await Task.Run(() =>
                IPlatform.Current.KeynoteExport(deck.LibraryPath, target, false));
        }
        catch (Exception ex) { error = ex.Message; }

        // The deck may have been removed during conversion; then no state is saved or logged.
        if (!_s.Decks.Contains(deck)) return;
        if (error is not null)
        {
            deck.PreviewState = FailedPrefix + ": " + error + " Use Redo preview to try again.";
            _s.Save(deck);
            _s.Log("Conversion failed", deck, "Keynote on this Mac: " + error);
            return;
        }
        deck.ConvertedPath = target;
        deck.SendSizeBytes = new FileInfo(target).Length;
        deck.PreviewState = "Pending";
        deck.ChangedDisplay();
        _s.Save(deck);
        _s.Log("Converted", deck, "Keynote converted to " + deck.SendName + " on this Mac");
        _s.Preview.Enqueue(deck);
    }

    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan PickupTimeout = TimeSpan.FromMinutes(2);

    private async Task ConvertAsync(Deck deck, string root, string roomName)
    {
        deck.PreviewState = "Converting to PowerPoint in Keynote on " + roomName + "…";

        var account = _s.Config.AccountName;
        var password = CredentialStore.LoadPassword();
        // The timestamp makes the request id unique across retries of the same deck.
        var id = deck.Id + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        var source = deck.LibraryPath;
        // The converted file sits next to the original, under the same base name.
        var target = Path.Combine(Path.GetDirectoryName(source)!,
                                  Path.GetFileNameWithoutExtension(deck.FileName) + ".pptx");
        var name = deck.FileName;

        string? error = null, keynoteVersion = null;
        try
        {
            keynoteVersion = await Task.Run(async () =>
            {
                var conn = ShareConnector.Ensure(root, account, password);
                // Ensure returns an error message, with null meaning connected.
                if (conn is not null) throw new IOException(conn);
                var folder = Conversion.FolderIn(root);
                Directory.CreateDirectory(folder);
                try
                {
                    // The Keynote file is copied whole.
                    ShareFiles.CopySafely(source, folder, id + ".key");
                    Conversion.WriteJson(Conversion.RequestPath(root, id), new ConversionRequest
                    {
                        Id = id, Name = name, Kind = Conversion.Keynote,
                        RequestedAt = DateTime.UtcNow
                    });

                    var started = DateTime.UtcNow;
                    ConversionResult? fin = null;
                    while (fin is null)
                    {
                        await Task.Delay(2000);
                        if (File.Exists(Conversion.ResultPath(root, id)))
                        {
                            // The result file may still be in the middle of being written; read or
                            // parse errors retry on the next poll, within the time limits below.
                            try { fin = Conversion.ReadJson<ConversionResult>(Conversion.ResultPath(root, id)); }
                            catch (IOException) { }
                            catch (System.Text.Json.JsonException) { }
                            if (fin is not null) continue;
                        }
                        var waited = DateTime.UtcNow - started;
                        // The pickup limit applies only until a working marker appears; after that
                        // only the 15-minute limit applies.
                        if (!File.Exists(Conversion.WorkingPath(root, id)) && waited > PickupTimeout)
                            throw new IOException(roomName + " didn't pick up the deck. Check the Room Client " +
                                                  "is running on that Mac and Keynote is installed.");
                        if (waited > Timeout)
                            throw new IOException(roomName + " didn't finish converting within " +
                                                  $"{Timeout.TotalMinutes:0} minutes. Keynote may be showing " +
                                                  "a message on that Mac.");
                    }

                    if (!fin.Ok) throw new IOException(fin.Error ?? "Keynote couldn't convert the deck.");

                    var output = Conversion.OutputPath(root, id);
                    if (!File.Exists(output))
                        throw new IOException("The Mac said it converted the deck but no PowerPoint " +
                                              "file came back.");
                    // No truncate-first (same as the deck copy): finish the copy
                    // into a .part file next to the target, only then swap it in.
                    var part = target + ".part";
                    // Both copies are compared by length before the .part file replaces the
                    // target, so a short copy never overwrites an existing .pptx.
                    File.Copy(output, part, true);
                    if (new FileInfo(part).Length != new FileInfo(output).Length)
                        throw new IOException("The PowerPoint file didn't copy back completely.");
                    File.Move(part, target, true);
                    return fin.AppVersion;
                }
                finally
                {
                    // The request files are always cleaned from the share, even after failure;
                    // errors from the clean-up are ignored so they can't hide the real result.
                    try { Conversion.CleanUp(root, id); } catch { }
                }
            });
        }
        catch (Exception ex) { error = ex.Message; }

        if (!_s.Decks.Contains(deck)) return;
        if (error is not null)
        {
            // Setting the failed prefix takes the deck out of IsWaiting, so it isn't retried
            // automatically.
            deck.PreviewState = FailedPrefix + ": " + error + " Use Redo preview to try again.";
            _s.Save(deck);
            _s.Log("Conversion failed", deck, "Keynote on " + roomName + ": " + error);
            return;
        }
        deck.ConvertedPath = target;
        deck.SendSizeBytes = new FileInfo(target).Length;
        deck.PreviewState = "Pending";
        deck.ChangedDisplay();
        _s.Save(deck);
        _s.Log("Converted", deck, $"Keynote converted to {deck.SendName} " +
               $"by {keynoteVersion ?? "Keynote"} on {roomName}");
        _s.Preview.Enqueue(deck);
    }
}
