using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using SlideDeckManager.App;
using SlideDeckManager.App.Views;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

[assembly: AvaloniaTestApplication(typeof(SlideDeckManager.Tests.WindowTests))]

namespace SlideDeckManager.Tests;

/// <summary>The jobs whose rules live in a window, on a headless Avalonia with the program's App.</summary>
public class WindowTests : TempHome
{
    /// <summary>
    /// AvaloniaTestApplication looks up this static method on the named type. Headless means no
    /// real windows are shown.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>The state as the program starts it (App.WireCore), with rooms whose paths are local folders.</summary>
    AppState Start()
    {
        App.App.StartForPreview();
        Ui.Post = _ => { };   // timers stay quiet, as in every test
        // The state here is App.App.State, not S, so TempHome's Dispose won't shut it down and
        // each test calls Shutdown itself.
        var cfg = App.App.State.Config.Clone();
        cfg.TutorialDone = true;
        cfg.Rooms.Add(new RoomConfig { Name = "Hall A", Path = Folder("rooms/Hall A") });
        App.App.State.ApplyConfig(cfg);
        return App.App.State;
    }

    [AvaloniaFact]
    public async Task TheStatusFilterSeparatesUsedWaitingAndAddedInRoomDecks()
    {
        var s = Start();
        var room = s.Config.Rooms[0].Id;
        var decks = await s.ImportAsync([File("new.txt"), File("used.txt"), File("added.txt"), File("waiting.txt")], room);
        // "Unused" means no UsedAt. An added-in-room deck that is Sent still counts as unused, as
        // does a queued one.
        decks[1].Status = DeckStatus.Sent;
        decks[1].UsedAt = DateTime.Now;
        decks[2].AddedInRoom = true;
        decks[2].Status = DeckStatus.Sent;
        decks[3].Status = DeckStatus.Queued;
        var w = new MainWindow();
        w.Show();

        string[] Shown(string filter)
        {
            w.StatusFilter.SelectedItem = filter;
            // Names are sorted, so the list's own order doesn't matter.
            return w.DeckList.Items.Cast<Deck>().Select(d => d.FileName).Order().ToArray();
        }

        Assert.Equal(["added.txt", "new.txt", "waiting.txt"], Shown("Unused"));
        Assert.Equal(["used.txt"], Shown("Used"));
        Assert.Equal(["added.txt"], Shown("Added in room"));
        Assert.Equal(["waiting.txt"], Shown("Waiting"));
        Assert.Equal(["new.txt"], Shown("New"));
        // The search narrows every filter. CountText shows shown-of-total.
        w.SearchBox.Text = "wait";
        Assert.Equal(["waiting.txt"], Shown("All"));
        Assert.Equal("1 of 4 decks", w.CountText.Text);
        // Previews finish before Shutdown so none keeps running into the next test.
        await PreviewsDone(s);
        s.Shutdown();
    }

    [AvaloniaFact]
    public void SettingsOpenOnTheEventTabOnceRoomsExistUnlessTheRoomsAreAskedFor()
    {
        var s = Start();
        // Start added a room, so Settings opens on the Event tab (1) unless rooms are asked for
        // (0).
        int Tab(bool rooms) => new SettingsWindow(s.Config.Clone(), rooms).FindControl<TabControl>("Tabs")!.SelectedIndex;

        Assert.Equal(1, Tab(false));
        Assert.Equal(0, Tab(true));
        s.Shutdown();
    }

    [AvaloniaFact]
    public async Task CollectCopiesTheRoomAndReportsWhatWasSentFromHere()
    {
        var s = Start();
        var room = s.Config.Rooms[0];
        var deck = (await s.ImportAsync([File("talk.pptx")], room.Id)).Single();
        s.QueueSend(deck);
        await Until(() => deck.Status == DeckStatus.Sent);
        // The stray file and slides are put in the room after the send, so only talk.pptx counts
        // as sent from here.
        System.IO.File.WriteAllText(Path.Combine(room.Path, "stray.mp4"), "video");
        Directory.CreateDirectory(Path.Combine(room.Path, "slides", ".cache"));
        System.IO.File.WriteAllText(Path.Combine(room.Path, "slides", "Slide_001.png"), "png");
        System.IO.File.WriteAllText(Path.Combine(room.Path, "slides", ".cache", "big.bin"), "not collected");
        var dest = Path.Combine(Home, "collected");
        var w = new CollectWindow(room.Id);
        w.Show();

        w.DestBox.Text = dest;
        w.StartButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var report = Path.Combine(dest, "Collected decks report.csv");
        // The report file appearing is taken as the end of the collect.
        await Until(() => System.IO.File.Exists(report));

        Assert.True(System.IO.File.Exists(Path.Combine(dest, "Hall A", "talk.pptx")));
        var lines = System.IO.File.ReadAllLines(report);
        Assert.Contains(lines, l => l.StartsWith("\"Hall A\",\"talk.pptx\",\"PPTX\"") && l.Contains("\"As sent\",\"talk.pptx\""));
        Assert.Contains(lines, l => l.StartsWith("\"Hall A\",\"stray.mp4\"") && l.Contains("\"Not sent from the preview room\""));
        // The size 3 is the byte count of Slide_001.png alone, so the .cache folder is left out of
        // both the copy and the total.
        Assert.Contains(lines, l => l.StartsWith("\"Hall A\",\"slides\",\"PNG slides (1)\",3,"));
        await PreviewsDone(s);
        s.Shutdown();
    }
}
