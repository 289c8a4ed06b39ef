using System.Runtime.Versioning;
using PDFtoImage;
using SkiaSharp;

namespace SlideDeckManager.Services;

/// <summary>
/// An open PDF, read through PDFium (PDFtoImage). Page indexes are 0-based; sizes are in points
/// as displayed, rotation applied. Not thread-safe: used on the preview thread only.
/// </summary>
[SupportedOSPlatform("windows"), SupportedOSPlatform("macos"), SupportedOSPlatform("linux")]
public sealed class PdfDoc : IDisposable
{
    private readonly FileStream _stream;

    private PdfDoc(FileStream stream)
    {
        _stream = stream;
        PageCount = Conversion.GetPageCount(stream, true);
    }

    /// <summary>Throws at once for a damaged or password-protected file.</summary>
    public static PdfDoc Open(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try { return new PdfDoc(stream); }
        catch { stream.Dispose(); throw; }
    }

    public int PageCount { get; }

    public (double Width, double Height) PageSize(int index)
    {
        _stream.Position = 0;
        var s = Conversion.GetPageSize(_stream, (Index)index, true);
        return (s.Width, s.Height);
    }

    /// <summary>The page at exactly width × height, on white.</summary>
    public SKBitmap Render(int index, int width, int height)
    {
        _stream.Position = 0;
        return Conversion.ToImage(_stream, (Index)index, true, null,
            new RenderOptions(Width: Math.Max(1, width), Height: Math.Max(1, height), WithAspectRatio: false,
                WithAnnotations: true, WithFormFill: true));
    }

    public void Dispose() => _stream.Dispose();
}
