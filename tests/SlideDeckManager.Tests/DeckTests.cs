/*
 * Runs the Decks tab's jobs (importing, marking, renaming, removing, moving between rooms and
 * exporting the log) against the AppState S and the AddRoom, File and Import helpers inherited
 * from TempHome. Where persistence matters, a test builds a fresh AppState and checks what it
 * loads back. The log assertions rely on LogEntries listing the newest entry first.
 */
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.Tests;

/// <summary>The Decks tab's jobs, through AppState as the window calls it.</summary>
public class DeckTests : TempHome
{
    [Fact]
    public async Task ImportCopiesIntoTheLibraryAndSpotsTheSameFileInTheSameRoom()
    {
        var a = AddRoom("Hall A");
        var b = AddRoom("Hall B");
        var src = File("notes.txt");

        var deck = await Import(src, a);

        Assert.Contains(deck, S.Decks);
        Assert.StartsWith(S.Config.LibraryFolder, deck.LibraryPath);
        Assert.True(System.IO.File.Exists(deck.LibraryPath));
        Assert.Equal(DeckStatus.New, deck.Status);
        Assert.Equal("Hall A", deck.RoomName);
        Assert.StartsWith("No preview for this type of file", deck.PreviewState);
        // FindDuplicates reports a file already imported into the same room; the same file aimed
        // at Hall B gives none.
        Assert.Equal(["notes.txt"], S.FindDuplicates([src], a.Id));
        Assert.Empty(S.FindDuplicates([src], b.Id));
        // Same name but different content is not a duplicate, so the match is on the file's
        // content and not on its name alone.
        Assert.Empty(S.FindDuplicates([File("notes.txt", "a changed file")], a.Id));
    }

    [Fact]
    public async Task IssueCheckAndNoteAreKeptAndLogged()
    {
        var deck = await Import(File("talk.txt"), AddRoom("Hall A"));

        S.MarkIssue(deck, "Fonts missing\nslide 4");
        Assert.Equal(DeckStatus.Issue, deck.Status);
        S.MarkChecked(deck);
        Assert.Equal(DeckStatus.Checked, deck.Status);
        Assert.Equal(S.OperatorName, deck.CheckedBy);
        S.SaveNote(deck, "Fixed by the speaker");
        // The second save with the same text adds no log entry: the expected log below has one
        // "Note".
        S.SaveNote(deck, "Fixed by the speaker");

        // Newest first: Import, then MarkIssue, MarkChecked and SaveNote give the reverse order.
        Assert.Equal(["Note", "Checked", "Issue", "Imported"],
            S.LogEntries.Where(e => e.DeckId == deck.Id).Select(e => e.Action));
        // A second AppState reads what the first saved, proving the note and the status were
        // written to disk.
        var reloaded = new AppState();
        Assert.Equal("Fixed by the speaker", reloaded.Decks.Single().Note);
        Assert.Equal(DeckStatus.Checked, reloaded.Decks.Single().Status);
        reloaded.Shutdown();
    }

    [Fact]
    public async Task RenameChecksTheNameAndCanGoBackToTheSpeakersName()
    {
        // ValidateDeckName returns a message, not null, for each of these: empty, "CON", a slash,
        // a colon, a leading underscore or dot, a trailing dot, a ".sdmpart" ending, and a
        // 121-character name.
        foreach (var bad in new[] { "", "CON", "a/b", "Q: what", "_old", ".hidden", "ends.", "x.sdmpart", new string('x', 121) })
            Assert.NotNull(AppState.ValidateDeckName(bad));
        var deck = await Import(File("talk.pptx"), AddRoom("Hall A"));

        // RenameAsync returns null when it renames and a message when it refuses.
        Assert.NotNull(await S.RenameAsync(deck, "_withdrawn"));
        Assert.Null(await S.RenameAsync(deck, "Opening keynote.pptx"));
        Assert.Equal("Opening keynote.pptx", deck.SendName);
        // Renaming to the original base name "talk" is accepted and counts as no rename.
        Assert.Null(await S.RenameAsync(deck, "talk"));
        Assert.False(deck.IsRenamed);
    }

    [Fact]
    public async Task RemoveDeletesTheLibraryCopy()
    {
        var deck = await Import(File("talk.txt"), AddRoom("Hall A"));

        S.Remove(deck);

        Assert.Empty(S.Decks);
        // The library copy has its own folder, and Remove deletes that whole folder.
        Assert.False(Directory.Exists(Path.GetDirectoryName(deck.LibraryPath)));
        // A new AppState loads no decks, so the removal was saved.
        Assert.Empty(new AppState().Decks);
    }

    [Fact]
    public async Task AnUnsentDeckMovesToAnotherRoom()
    {
        var deck = await Import(File("talk.txt"), AddRoom("Hall A"));
        var b = AddRoom("Hall B");

        Assert.Null(await S.MoveToRoomAsync(deck, b.Id));

        Assert.Equal(b.Id, deck.RoomId);
        Assert.Equal("Hall B", deck.RoomName);
        Assert.Equal(DeckStatus.New, deck.Status);
        // An unsent deck changes room only in the library; nothing is written into Hall B's
        // folder.
        Assert.Empty(Directory.GetFileSystemEntries(b.Path));
        // First() is the newest entry, here the move.
        Assert.Equal("From Hall A to Hall B", S.LogEntries.First().Detail);
    }

    [Fact]
    public void LogExportQuotesEveryFieldOldestFirst()
    {
        S.Log("Imported", "Hall A", "a.pptx", "From \"USB\", stick");
        S.Log("Checked", "Hall A", "a.pptx", "line one\nline two");

        var csv = AppState.ToCsv(S.LogEntries);

        Assert.StartsWith("Time,Operator,Action,Room,File,Detail", csv);
        // Every field is quoted, and inner quotes are doubled, so the comma inside the detail
        // stays in one field.
        Assert.Contains("\"Imported\",\"Hall A\",\"a.pptx\",\"From \"\"USB\"\", stick\"", csv);
        // A newline inside a quoted field is kept as it is, not escaped.
        Assert.Contains("\"line one\nline two\"", csv);
        // The export runs oldest first, the reverse of LogEntries.
        Assert.True(csv.IndexOf("Imported") < csv.IndexOf("Checked"));
    }
}
