/*
 * Checks what importing a PDF, a PowerPoint file, an image or an unknown file leaves on a deck,
 * and what sending to an image-playback room writes, through the AppState S from TempHome.
 * SkiaSharp draws the inputs: Pdf makes pages of given sizes, and PptxWriter builds a valid deck
 * that one test then edits in place to add media links, a hidden slide and a macro part. The last
 * test pins Fit and NormaliseHex to worked numbers.
 */
using System.IO.Compression;
using SkiaSharp;
using SlideDeckManager.Models;
using SlideDeckManager.Services;

namespace SlideDeckManager.Tests;

/// <summary>Previews, checks and conversions, through PreviewService as AppState runs it.</summary>
public class PreviewTests : TempHome
{
    /// <summary>A PDF with one page per size given, in points.</summary>
    string Pdf(string name, params (int W, int H)[] pages)
    {
        // Written under the usb folder. The document is disposed before returning, so the PDF is
        // complete when the path is used.
        var path = Path.Combine(Folder("usb"), name);
        using (var doc = SKDocument.CreatePdf(path))
            foreach (var (w, h) in pages)
            {
                var canvas = doc.BeginPage(w, h);
                canvas.DrawRect(10, 10, w / 2, h / 2, new SKPaint { Color = SKColors.Red });
                doc.EndPage();
            }
        return path;
    }

    [Fact]
    public async Task APdfBecomesA16x9PowerPointWithThumbnailsAndOddPagesNamed()
    {
        // Two 16:9 pages and one 4:3 page, so only page 3 should be reported as odd.
        var deck = await Import(Pdf("talk.pdf", (1920, 1080), (1920, 1080), (1024, 768)), AddRoom("Hall A"));

        Assert.Equal("Ready", deck.PreviewState);
        Assert.Equal("3 pages → 16:9 PowerPoint", deck.Info);
        // The converted deck sits beside the library copy, under the same name with a .pptx
        // extension.
        Assert.Equal(Path.ChangeExtension(deck.LibraryPath, ".pptx"), deck.ConvertedPath);
        var pptx = PptxInspector.Inspect(deck.ConvertedPath!);
        Assert.Equal(3, pptx.SlideCount);
        // Slide 16:9 checked to three decimal places, whatever the page sizes.
        Assert.Equal(16.0 / 9, pptx.AspectRatio, 3);
        // One preview file per PDF page.
        Assert.Equal(3, PreviewService.PreviewFiles(S.Config.LibraryFolder, deck).Count);
        Assert.Contains(deck.Warnings, w => w.StartsWith("1 of 3 PDF pages aren't 16:9 (page 3)"));
        // The name sent to the room takes the converted file's .pptx extension.
        Assert.Equal("talk.pptx", deck.SendName);
    }

    [Fact]
    public async Task APowerPointDeckIsInspected()
    {
        var path = Path.Combine(Folder("usb"), "talk.pptx");
        var picture = Path.Combine(Folder("usb"), "p.png");
        using (var bmp = new SKBitmap(16, 9)) Imaging.SavePng(bmp, picture);
        // Two picture slides with no backdrop and an empty colour, which gives a black master.
        PptxWriter.Write(path, [new PictureSlide { ImagePath = picture, Format = "png" }, new PictureSlide { ImagePath = picture, Format = "png" }], "t", null, "");
        // Update mode edits the archive in place, so parts can be replaced after PptxWriter has
        // written it.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            // Replaces a part by deleting any existing entry and writing a new one with the given
            // text.
            void Put(string part, string text) { zip.GetEntry(part)?.Delete(); using var w = new StreamWriter(zip.CreateEntry(part).Open()); w.Write(text); }
            // Each relationship gets a random id; external targets carry TargetMode="External".
            string R(string type, string target, bool external = false) =>
                $"<Relationship Id=\"{Guid.NewGuid():N}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{type}\" Target=\"{target}\"{(external ? " TargetMode=\"External\"" : "")}/>";
            Put("ppt/slides/_rels/slide1.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + R("slideLayout", "../slideLayouts/slideLayout1.xml") + R("video", "file:///C:/Talks/clip%201.mp4", true)
                + R("audio", "../media/intro.wav") + R("hyperlink", "https://example.org/x.mp4", true) + "</Relationships>");
            string slide2;
            using (var r = new StreamReader(zip.GetEntry("ppt/slides/slide2.xml")!.Open())) slide2 = r.ReadToEnd();
            // show="0" marks slide 2 as hidden.
            Put("ppt/slides/slide2.xml", slide2.Replace("<p:sld ", "<p:sld show=\"0\" "));
            // The mere presence of this part should raise the macro warning.
            Put("ppt/vbaProject.bin", "macro");
        }

        // The room is 4:3 and the deck 16:9, which should produce the ratio warning.
        var deck = await Import(path, AddRoom("Hall A", r => r.Aspect = "4:3"));

        Assert.Equal(2, deck.SlideCount);
        // Only the audio part counts as media. The linked video is a warning instead, so there is
        // no embedded video.
        Assert.Equal("1 sound (slide 1)", deck.MediaInfo);
        Assert.False(deck.HasEmbeddedVideo);
        // The file URL's "%20" is shown as a space in the video's name.
        Assert.Contains("Linked video 'clip 1.mp4' on slide 1 isn't inside the deck and won't play on the room PC.", deck.Warnings);
        Assert.Contains("Contains macros. PowerPoint on the room PC may block them.", deck.Warnings);
        Assert.Contains("Hidden slide 2 won't show in the slideshow.", deck.Warnings);
        // The ratio warning is checked on AllWarnings, not on Warnings.
        Assert.Contains("Screen ratio is 16:9 but Hall A is set to 4:3.", deck.AllWarnings);
        Assert.DoesNotContain(deck.Warnings, w => w.Contains("example.org") || w.Contains("valid PowerPoint"));
    }

    [Fact]
    public async Task ADamagedPowerPointFileSaysSo()
    {
        // A .pptx name on plain text, so the zip can't be opened.
        var deck = await Import(File("broken.pptx", "not a zip"), AddRoom("Hall A"));

        Assert.Contains("The file isn't a valid PowerPoint file (it may be damaged or password protected).", deck.Warnings);
        // Inspect itself throws InvalidDataException for a file that isn't a zip.
        Assert.Throws<InvalidDataException>(() => PptxInspector.Inspect(deck.LibraryPath));
    }

    [Fact]
    public async Task AnImageShowsItsSizeAndAnUnknownFileHasNoPreview()
    {
        var path = Path.Combine(Folder("usb"), "poster.png");
        using (var bmp = new SKBitmap(800, 600)) Imaging.SavePng(bmp, path);
        var room = AddRoom("Hall A", r => r.Aspect = "4:3");
        // A limit of 0 MB makes any file large, so the 800×600 PNG gets the warning.
        S.Config.LargeFileMb = 0;

        var image = await Import(path, room);
        var other = await Import(File("notes.txt"), room);

        // 800×600 reduces to 4:3.
        Assert.Equal("800×600 · 4:3", image.Info);
        Assert.Contains(image.Warnings, w => w.StartsWith("Large file ("));
        Assert.StartsWith("No preview for this type of file.", other.PreviewState);
    }

    [Fact]
    public async Task ARoomWithoutPowerPointGetsNumberedSlidePictures()
    {
        // A room set to "images" playback gets slide pictures instead of a deck.
        var room = AddRoom("Hall A", r => r.Playback = "images");
        var deck = await Import(Pdf("talk.pdf", (1920, 1080), (1024, 768)), room);

        S.QueueSend(deck);
        // Sending runs in the background, so the test waits for the Sent status.
        await Until(() => deck.Status == DeckStatus.Sent);

        // Pictures go into a folder named after the deck, numbered with three digits.
        var slides = Directory.GetFiles(Path.Combine(room.Path, "talk"), "*.png").Order().ToList();
        Assert.Equal(["Slide_001.png", "Slide_002.png"], slides.Select(Path.GetFileName));
        // Both pictures are 1920×1080, including the one from the 1024×768 page.
        Assert.All(slides, s => Assert.Equal((1920, 1080), Imaging.Size(s)));
        DateTime Made() => System.IO.File.GetLastWriteTimeUtc(Path.Combine(PreviewService.SlideImagesFolder(deck), "Slide_001.png"));
        var made = Made();
        await S.Preview.RenderSlideImagesAsync(deck);
        // Rendering again with nothing changed keeps the existing pictures, so their write time
        // stays the same.
        Assert.Equal(made, Made());

        // New backdrop pixels under the same file name make new slide pictures.
        var backdrop = Path.Combine(Folder("usb"), "backdrop.png");
        using (var bmp = new SKBitmap(16, 9)) Imaging.SavePng(bmp, backdrop);
        S.Config.BackdropImage = backdrop;
        await S.Preview.RenderSlideImagesAsync(deck);
        made = Made();
        // Same backdrop file name, different pixels (32×18 instead of 16×9).
        using (var bmp = new SKBitmap(32, 18)) Imaging.SavePng(bmp, backdrop);
        await S.Preview.RenderSlideImagesAsync(deck);
        // New backdrop pixels made new slide pictures, even though the backdrop's path did not
        // change.
        Assert.NotEqual(made, Made());
    }

    [Fact]
    public void PicturesAreFittedOnTheSlideAndColoursNormalised()
    {
        Assert.Equal((0, 0, PptxWriter.SlideWidthEmu, PptxWriter.SlideHeightEmu), PptxWriter.Fit(1920, 1080));
        // 1440×1080 is 4:3: height is capped at 6858000 and width becomes 9144000, centred at x =
        // (12192000 − 9144000) / 2 = 1524000.
        Assert.Equal((1524000, 0, 9144000, 6858000), PptxWriter.Fit(1440, 1080));
        Assert.Equal((0, 0, PptxWriter.SlideWidthEmu, PptxWriter.SlideHeightEmu), PptxWriter.Fit(0, 1080));
        // Surrounding spaces and the '#' are dropped, and the digits are upper-cased.
        Assert.Equal("1A2B3C", PptxWriter.NormaliseHex(" #1a2b3c "));
        Assert.Null(PptxWriter.NormaliseHex("#12345"));
        Assert.Null(PptxWriter.NormaliseHex("red"));
        Assert.Null(PptxWriter.NormaliseHex(null));
    }
}
