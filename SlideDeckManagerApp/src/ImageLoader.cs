/*
 * Decodes an image file and produces an opaque Avalonia bitmap no wider than a given width. It
 * redraws the decoded image over a white background with Skia, then copies the pixels row by row
 * into a WriteableBitmap.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;
using SlideDeckManager.Services;

namespace SlideDeckManager.App;

/// <summary>
/// Decodes an image file into an Avalonia bitmap, scaled down to a maximum width and drawn
/// over white.
/// </summary>
public static class ImageLoader
{
    /// <summary>
    /// Shared by every call: cleared on success and set to the exception message on failure, so
    /// each call overwrites it.
    /// </summary>
    public static string? LastError { get; private set; }

    public static Bitmap? Load(string path, int maxWidth)
    {
        try
        {
            using var source = Imaging.Load(path);
            var width = source.Width;
            var height = source.Height;
            if (width > maxWidth)
            {
                // Keeps the aspect ratio, with a floor of 1 pixel. For example, 4000×3000 at
                // maxWidth 200 gives height round(3000×200/4000) = 150.
                height = Math.Max(1, (int)Math.Round((double)height * maxWidth / width));
                width = maxWidth;
            }

            using var scaled = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(scaled))
            {
                // The white fill shows through any transparency, so the result can be marked
                // opaque.
                canvas.Clear(SKColors.White);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                canvas.DrawBitmap(source, new SKRect(0, 0, width, height), paint);
            }

            var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            using (var frame = bitmap.Lock())
            {
                var bytes = scaled.Bytes;
                var rowBytes = scaled.RowBytes;
                for (var y = 0; y < height; y++)
                    Marshal.Copy(bytes, y * rowBytes, frame.Address + y * frame.RowBytes, Math.Min(rowBytes, frame.RowBytes));
            }

            LastError = null;
            return bitmap;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return null;
        }
    }
}
