/*
 * Small item types for the main window's lists. FilterItem is one entry in the room filter.
 * SlideThumb loads a slide's 200-pixel-wide preview through ImageLoader the first time Thumb is
 * read.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;
using SlideDeckManager.Models;
using SlideDeckManager.Services;
using SlideDeckManager.Platform;
using static SlideDeckManager.Services.Imaging;
using SlideDeckManager;
using SlideDeckManager.App;
using static System.IO.File;
using static System.IO.Path;
using static System.Console;
using static System.Runtime.InteropServices.RuntimeInformation;
using static SlideDeckManager.Models.UiBrushes;
using static SlideDeckManager.Platform.IPlatform; 

namespace SlideDeckManager.App;

/// <summary>
/// An entry in the room filter list.
/// </summary>
public sealed class FilterItem
{
    public string Label { get; init; } = "";
    /// null = "no filter".
    public string? RoomId { get; init; }
    /// <summary>
    /// List controls that display items as text show the Label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One slide's preview, decoded the first time it is asked for rather than when the panel shows.
/// </summary>
public sealed class SlideThumb
{
    public int Number { get; init; }
    public string Path { get; init; } = "";
    private Bitmap? _thumb;
    /// <summary>
    /// Set before the first load, so a failed decode is not retried and Thumb keeps returning null.
    /// </summary>
    private bool _tried;

    public Bitmap? Thumb
    {
        get
        {
            // Later reads return the cached bitmap, or null after a failure, with
            // ImageLoader.LastError holding the reason until the next load.
            if (!_tried) { _tried = true; _thumb = ImageLoader.Load(Path, 200); }
            return _thumb;
        }
    }
}
