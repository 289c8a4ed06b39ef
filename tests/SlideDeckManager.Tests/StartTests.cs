using SlideDeckManager.Services;

namespace SlideDeckManager.Tests;

public class StartTests : TempHome
{
    [Fact]
    public void EmptyLibraryLoadsAndConfigIsKept()
    {
        Assert.Empty(S.Decks);
        // With HOME moved, the default library lands inside the test's home.
        Assert.StartsWith(Home, S.Config.LibraryFolder);
        S.Config.EventName = "Summit";
        S.Config.TutorialDone = true;
        S.Config.Save();

        // A second AppState has to read back what the first saved. It is not the one TempHome
        // shuts down, so it is shut down here.
        var again = new AppState();
        Assert.Equal("Summit", again.Config.EventName);
        Assert.True(again.Config.TutorialDone);
        again.Shutdown();
    }
}
