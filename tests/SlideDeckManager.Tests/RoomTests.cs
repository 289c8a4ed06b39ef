using Sdm.Shared;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.Tests;

/// <summary>Sending to rooms and keeping them in step, on rooms whose paths are local folders.</summary>
public class RoomTests : TempHome
{
    async Task<Deck> Sent(string path, RoomConfig room)
    {
        var deck = await Import(path, room);
        S.QueueSend(deck);
        await Until(() => deck.Status == DeckStatus.Sent && !deck.BackupPending);
        return deck;
    }

    RoomVm Vm(RoomConfig room) => S.Rooms.Single(r => r.Id == room.Id);

    [Fact]
    public async Task ASentDeckLandsWithItsReadMeAndANewVersionReplacesIt()
    {
        var room = AddRoom("Hall A");
        var first = await Sent(File("talk.pptx", "v1"), room);

        Assert.Equal("v1", System.IO.File.ReadAllText(Path.Combine(room.Path, "talk.pptx")));
        Assert.Equal(S.OperatorName, DeckInfo.Read(room.Path, "talk.pptx")?.SentBy);

        System.IO.File.WriteAllText(Path.Combine(Folder("usb2"), "talk.pptx"), "v2");
        var second = await Sent(Path.Combine(Home, "usb2", "talk.pptx"), room);

        Assert.Equal("talk_v2.pptx", second.SentName);
        Assert.Equal(DeckStatus.Replaced, first.Status);
        Assert.True(System.IO.File.Exists(Path.Combine(room.Path, "_old", "talk.pptx")));
        Assert.Null(DeckInfo.Read(room.Path, "talk.pptx"));

        System.IO.File.WriteAllText(second.LibraryPath, "v2 fixed");
        S.QueueSend(second);
        await Until(() => second.Status == DeckStatus.Sent);
        Assert.Equal("v2 fixed", System.IO.File.ReadAllText(Path.Combine(room.Path, "talk_v2.pptx")));
        Assert.Equal("Resent", S.LogEntries.First(e => e.DeckId == second.Id).Action);
    }

    [Fact]
    public async Task TheBackupCopyWaitsForItsMachineAndFollows()
    {
        var blocked = File("not-a-folder");
        var room = AddRoom("Hall A", r => r.BackupPath = Path.Combine(blocked, "Decks"));
        var deck = await Import(File("talk.pptx"), room);

        S.QueueSend(deck);
        await Until(() => deck.Status == DeckStatus.Sent);
        await Until(() => S.LogEntries.Any(e => e.Action == "Backup send failed"));
        Assert.Equal("Sent · backup waiting", deck.StatusText);
        var badgeTold = false;
        deck.PropertyChanged += (_, e) => badgeTold |= e.PropertyName == nameof(Deck.StatusText);

        System.IO.File.Delete(blocked);
        await Until(() => !deck.BackupPending);

        Assert.True(System.IO.File.Exists(Path.Combine(blocked, "Decks", "talk.pptx")));
        Assert.Equal("primary,backup", deck.SentTargets);
        Assert.True(badgeTold);
    }

    [Fact]
    public async Task ADeckWaitsForARoomThatIsOffAndSendsWhenItIsBackOrIsCancelled()
    {
        var room = AddRoom("Hall A", r => r.Enabled = false);
        var deck = await Import(File("talk.pptx"), room);
        var other = await Import(File("other.pptx"), room);

        S.QueueSend(deck);
        S.QueueSend(other);
        await Until(() => deck.LastError != null && other.LastError != null);
        Assert.Equal(DeckStatus.Queued, deck.Status);
        Assert.Equal("Hall A is switched off in Settings.", deck.LastError);
        S.CancelQueued(other);
        Assert.Equal(DeckStatus.New, other.Status);

        var cfg = S.Config.Clone();
        cfg.Rooms[0].Enabled = true;
        S.ApplyConfig(cfg);

        await Until(() => deck.Status == DeckStatus.Sent);
        Assert.True(System.IO.File.Exists(Path.Combine(room.Path, "talk.pptx")));
        Assert.False(System.IO.File.Exists(Path.Combine(room.Path, "other.pptx")));
    }

    [Fact]
    public async Task PullBackMoveAndRenameTakeTheSentCopyBack()
    {
        var a = AddRoom("Hall A");
        var b = AddRoom("Hall B");
        var deck = await Sent(File("talk.pptx"), a);
        S.MarkChecked(deck);

        Assert.Null(await S.PullBackAsync(deck));
        Assert.Equal(DeckStatus.Checked, deck.Status);
        Assert.True(System.IO.File.Exists(Path.Combine(a.Path, "_withdrawn", "talk.pptx")));
        Assert.False(System.IO.File.Exists(Path.Combine(a.Path, "talk.pptx")));

        S.QueueSend(deck);
        await Until(() => deck.Status == DeckStatus.Sent);
        Assert.Null(await S.MoveToRoomAsync(deck, b.Id));
        await Until(() => deck.Status == DeckStatus.Sent);
        Assert.False(System.IO.File.Exists(Path.Combine(a.Path, "talk.pptx")));
        Assert.True(System.IO.File.Exists(Path.Combine(b.Path, "talk.pptx")));

        Assert.Null(await S.RenameAsync(deck, "Opening"));
        await Until(() => deck.Status == DeckStatus.Sent);
        Assert.Equal(["Opening.pptx"], Directory.GetFiles(b.Path).Select(Path.GetFileName));
        Assert.True(System.IO.File.Exists(Path.Combine(b.Path, "_withdrawn", "talk.pptx")));

        void SwitchOff(RoomConfig room)
        {
            var cfg = S.Config.Clone();
            cfg.Room(room.Id)!.Enabled = false;
            S.ApplyConfig(cfg);
        }
        // Queued for a resend that waits, then moved: the copy on show in the old room comes back too.
        SwitchOff(b);
        S.QueueSend(deck);
        Assert.Null(await S.MoveToRoomAsync(deck, a.Id));
        await Until(() => deck.Status == DeckStatus.Sent);
        Assert.Empty(Directory.GetFiles(b.Path));
        // And renamed: the copy under the old name comes back.
        SwitchOff(a);
        S.QueueSend(deck);
        Assert.Null(await S.RenameAsync(deck, "Closing"));
        Assert.Empty(Directory.GetFiles(a.Path));
    }

    [Fact]
    public async Task ANoteOnASentDeckRewritesItsReadMeOnEveryMachine()
    {
        var room = AddRoom("Hall A", r => r.BackupPath = Folder("backup"));
        var deck = await Sent(File("talk.pptx"), room);

        S.SaveNote(deck, "Starts with a video");

        await Until(() => !deck.InfoPending);
        Assert.Equal("Starts with a video", DeckInfo.Read(room.Path, "talk.pptx")?.Note);
        Assert.Equal("Starts with a video", DeckInfo.Read(room.BackupPath, "talk.pptx")?.Note);
    }

    [Fact]
    public async Task TheDesktopImageGoesToEveryRoomAndIsTakenAwayAgain()
    {
        var room = AddRoom("Hall A");
        var cfg = S.Config.Clone();
        cfg.DesktopImage = File("desktop-1.jpg", "picture");
        S.ApplyConfig(cfg);

        await Until(() => DesktopImageInfo.Read(room.Path) != null);
        Assert.Equal("desktop-1.jpg", DesktopImageInfo.Read(room.Path)!.FileName);
        Assert.True(System.IO.File.Exists(Path.Combine(room.Path, ".sdm", "desktop-1.jpg")));

        cfg = S.Config.Clone();
        cfg.DesktopImage = null;
        S.ApplyConfig(cfg);
        await Until(() => !System.IO.File.Exists(Path.Combine(room.Path, ".sdm", "desktop.json")));
        Assert.False(System.IO.File.Exists(Path.Combine(room.Path, ".sdm", "desktop-1.jpg")));
    }

    [Fact]
    public async Task ASyncCheckResendsWhatIsMissingAndMovesExtrasAside()
    {
        var room = AddRoom("Hall A");
        var deck = await Sent(File("talk.pptx"), room);
        System.IO.File.Delete(Path.Combine(room.Path, "talk.pptx"));
        System.IO.File.WriteAllText(Path.Combine(room.Path, "stray.pptx"), "not ours");

        var lines = await S.Sync.SyncAllAsync();

        Assert.Contains("Hall A: talk.pptx was missing on the room machine — resending.", lines);
        await Until(() => System.IO.File.Exists(Path.Combine(room.Path, "talk.pptx")));
        Assert.Equal(["Resending talk.pptx (missing here)"], SyncManifest.Read(room.Path)?.Actions);
        var extra = Assert.Single(S.Sync.Extras);
        Assert.Equal("stray.pptx", extra.File.Name);

        Assert.Empty(await S.Sync.RemoveExtrasAsync([extra]));
        Assert.True(System.IO.File.Exists(Path.Combine(room.Path, "_removed", "stray.pptx")));
    }

    [Fact]
    public async Task AUsedMarkOnARoomMachineIsTakenAndCopiedAndSoIsItsRemoval()
    {
        var room = AddRoom("Hall A", r => r.BackupPath = Folder("backup"));
        var deck = await Sent(File("talk.pptx"), room);

        UsedDecks.Mark(room.Path, Protocol.ListDeckFolder(room.Path));
        await S.Monitor.RefreshRoomAsync(Vm(room));
        await Until(() => UsedDecks.Load(room.BackupPath).Count == 1);

        Assert.True(deck.IsUsed);
        Assert.Equal("Marked used", S.LogEntries.First().Action);
        Assert.StartsWith("Marked as used in the room at", deck.UsedText);

        UsedDecks.Return(room.Path, ["talk.pptx"]);
        await S.Monitor.RefreshRoomAsync(Vm(room));

        Assert.False(deck.IsUsed);
        Assert.Equal("Used mark removed", S.LogEntries.First().Action);
    }

    [Fact]
    public async Task AFileAddedInTheRoomIsTakenIntoTheLibraryAndCopiedToTheBackup()
    {
        var room = AddRoom("Hall A", r => r.BackupPath = Folder("backup"));
        System.IO.File.WriteAllText(Path.Combine(room.Path, "late.mp4"), "video");
        DeckInfo.Write(room.Path, new DeckInfo { Name = "late.mp4", AddedInRoom = true, AddedOn = "ROOM-PC", AddedAt = DateTime.Now });

        await S.Monitor.RefreshRoomAsync(Vm(room));
        var deck = S.Decks.Single();
        await Until(() => !deck.BackupPending);

        Assert.True(deck.AddedInRoom);
        Assert.Equal(DeckStatus.Sent, deck.Status);
        Assert.StartsWith("Added in the room (main machine ROOM-PC", deck.AddedText);
        Assert.True(System.IO.File.Exists(deck.LibraryPath));
        Assert.Equal("video", System.IO.File.ReadAllText(Path.Combine(room.BackupPath, "late.mp4")));
    }

    [Fact]
    public async Task AWipeEmptiesTheRoomAndSendsItsDecksBack()
    {
        var room = AddRoom("Hall A");
        var deck = await Sent(File("talk.pptx"), room);
        S.MarkChecked(deck);
        var wipe = new WipeService(S);

        await wipe.WipeAsync(wipe.Targets([Vm(room)]), new WipeOptions(), confirmWait: TimeSpan.FromSeconds(1));

        Assert.Equal(["wipe.json"], Directory.GetFiles(Path.Combine(room.Path, ".sdm")).Select(Path.GetFileName));
        Assert.Empty(Directory.GetFiles(room.Path));
        Assert.False(S.Config.Room(room.Id)!.Enabled);
        Assert.Equal(DeckStatus.Checked, deck.Status);
        Assert.Null(deck.SentName);
    }

    [Fact]
    public void TheDecksFolderListingLeavesOutWhatIsNotADeck()
    {
        var folder = Folder("room");
        foreach (var name in new[] { "talk.pptx", "~$talk.pptx", ".DS_Store", "Thumbs.db", "desktop.ini", "next.pptx.sdmpart" })
            System.IO.File.WriteAllText(Path.Combine(folder, name), "12345");
        foreach (var name in new[] { ".sdm", "_old", "_withdrawn", "_removed", "slides/inner", "slides/.cache" })
            Directory.CreateDirectory(Path.Combine(folder, name));
        System.IO.File.WriteAllText(Path.Combine(folder, "slides", ".cache", "big.bin"), "123456");
        System.IO.File.WriteAllText(Path.Combine(folder, "slides", "Slide_001.png"), "123");
        System.IO.File.WriteAllText(Path.Combine(folder, "slides", "inner", "Slide_002.png"), "1234");

        var list = Protocol.ListDeckFolder(folder);

        Assert.Equal(["slides", "talk.pptx"], list.Select(f => f.Name));
        Assert.True(list[0].IsFolder);
        Assert.Equal((2, 7L), (list[0].FileCount, list[0].Size));
        Assert.Equal(5, list[1].Size);
    }

    [Fact]
    public void ExtrasMoveToRemovedUnderFreeNamesAndOnlyPlainNamesAreAccepted()
    {
        var folder = Folder("room");
        System.IO.File.WriteAllText(Path.Combine(folder, "a.pptx"), "1");
        Protocol.MoveToRemoved(folder, "a.pptx", false);
        System.IO.File.WriteAllText(Path.Combine(folder, "a.pptx"), "2");
        Protocol.MoveToRemoved(folder, "a.pptx", false);

        Assert.Equal("2", System.IO.File.ReadAllText(Path.Combine(folder, "_removed", "a (2).pptx")));
        Assert.Throws<ArgumentException>(() => Protocol.MoveToRemoved(folder, "../a.pptx", false));
        Assert.Throws<FileNotFoundException>(() => Protocol.MoveToRemoved(folder, "gone.pptx", false));
        foreach (var bad in new[] { "../x.pptx", "a/b.pptx", "", ".." })
        {
            Assert.Throws<ArgumentException>(() => DeckInfo.Write(folder, new DeckInfo { Name = bad }));
            Assert.Null(DeckInfo.Read(folder, bad));
            DeckInfo.Delete(folder, bad);
        }
        DeckInfo.Write(folder, new DeckInfo { Name = "Q&A...pptx" });
        Assert.NotNull(DeckInfo.Read(folder, "Q&A...pptx"));
    }
}
