/*
 * Supplies the settings window's item templates, its connection-test handler and a backdrop colour
 * picker. The test handler first commits the room being edited. It then checks each destination of
 * that room's config in turn: first whether the machine answers on port 445, then whether it can
 * connect to the share and write a file there. After that it asks the path's host for Room Client
 * status and shows every result together. The colour dialog wraps a ColorView in a Dlg window and
 * returns the chosen colour as hex.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Sdm.Shared;
using SlideDeckManager.Models;
using SlideDeckManager.Services;
using Path = System.IO.Path;

namespace SlideDeckManager.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shown in combo boxes through LabelTemplate, which binds only Label.
    /// </summary>
    public sealed record WidthOption(int Width, string Label);
    public sealed record PlaybackOption(string Value, string Label);

    // Item templates: a room row (colour dot, name, subtitle) and the Label-only combo box items.
    internal static readonly FuncDataTemplate<object> RoomItemTemplate = new((_, _) =>
    {
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Bindings resolve by property name at runtime, so the item needs Brush, Name and Sub
        // properties.
        dot.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("Brush"));

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));

        var sub = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        sub.Bind(TextBlock.TextProperty, new Binding("Sub"));
        sub.Classes.Add("muted");

        var text = new StackPanel { Children = { title, sub } };
        // The dot stays in the default column 0, the 18-pixel column; the text fills the star
        // column.
        Grid.SetColumn(text, 1);

        return new Grid
        {
            Margin = new Thickness(2, 1, 2, 1),
            ColumnDefinitions = new ColumnDefinitions("18,*"),
            Children = { dot, text },
        };
    });

    /// <summary>
    /// Each call to LabelTemplate builds a separate template instance.
    /// </summary>
    internal static readonly FuncDataTemplate<object> WidthItemTemplate = LabelTemplate();
    internal static readonly FuncDataTemplate<object> PlaybackItemTemplate = LabelTemplate();

    private static FuncDataTemplate<object> LabelTemplate() => new((_, _) =>
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    });

    private async void Test_Click(object? sender, RoutedEventArgs e)
    {
        CommitRoom();
        if (_editing == null) return;

        var cfg = _editing.Config;
        var folder = cfg.Path;
        if (string.IsNullOrWhiteSpace(folder))
        {
            ShowTest(false, "Enter the network path first.");
            return;
        }

        var account = AccountName.Text?.Trim() ?? "";
        var typedPassword = AccountPassword.Text ?? "";
        // An empty password box means the stored password is used instead.
        var savedPassword = typedPassword.Length > 0 ? typedPassword : SafeLoadPassword();
        // The button stays disabled and the spinner visible until all checks finish, then both are
        // restored.
        TestButton.IsEnabled = false; TestBusy.IsVisible = true; TestResult.Text = "";

        var lines = new List<string>();
        var allOk = true;
        foreach (var (role, f) in cfg.Destinations())
        {
            var label = role == "primary" ? "Main machine" : "Backup machine";
            // A machine that fails the port check is marked failed without attempting a
            // connection.
            if (!await SendService.IsReachableAsync(f))
            { allOk = false; lines.Add($"✕ {label}: {Protocol.HostFromUnc(f) ?? f} isn't answering on the network (file sharing port 445)."); continue; }

            // Runs on a thread-pool thread so the blocking share connection and file I/O don't
            // freeze the UI. It yields null on success or an error message.
            var error = await Task.Run(() =>
            {
                var failure = ShareConnector.Ensure(f, account, savedPassword, true);
                if (failure != null) return failure;
                var local = SharePaths.Local(f);
                try
                { Directory.CreateDirectory(local); var probe = Path.Combine(local, $"sdm-test-{Guid.NewGuid():N}.txt"); File.WriteAllText(probe, "Slide Deck Manager connection test"); File.Delete(probe); return null; }
                catch (Exception ex) { return $"Connected, but couldn't write to {f}: {ex.Message}"; }
            });
            if (error == null)
            {
                lines.Add($"✓ {label}: connected and able to write to {f}");
            }
            else { allOk = false; lines.Add($"✕ {label}: {error}"); }
        }

        // If the path's host runs a Room Client, note it.
        var host = Protocol.HostFromUnc(cfg.Path);
        // Only the host of cfg.Path is queried, not each destination.
        if (host != null)
        {
            var st = await Protocol.GetStatusAsync(host);
            lines.Add(st != null ? $"· Room Client found: \"{st.RoomName}\", {Protocol.FormatBytes(st.FreeBytes)} free." : "· No Room Client answering on that machine (sending still works).");
        }

        TestBusy.IsVisible = false; TestButton.IsEnabled = true;
        // allOk reflects only the destination checks. The Room Client line never turns the result
        // into a failure.
        ShowTest(allOk, string.Join("\n", lines));
    }
}

public static class ColourDialog
{
    public static async Task<string?> Ask(Window owner, string currentHex)
    {
        string? result = null;

        // currentHex comes without the leading '#', which is added here.
        var view = new ColorView
        {
            Color = Color.Parse("#" + currentHex),
            IsAlphaEnabled = false,
            IsAlphaVisible = false,
            IsColorPaletteVisible = true,
            Palette = new RoomPalette(),
        };
        view.Width = 420; view.Height = 400;
        view.HorizontalAlignment = HorizontalAlignment.Left;
        view.Margin = new Thickness(0, 12, 0, 0);

        var win = Dlg.Build("Backdrop colour", "Pick a colour, or type its hex value.", Dlg.Kind.Info, "Use colour", "Cancel", out var use, view);
        win.Width = 480;
        use.Click += (_, _) =>
        {
            var c = view.Color;
            // For example, R=255, G=128, B=0 gives "FF8000". Alpha is dropped and there is no '#'.
            result = $"{c.R:X2}{c.G:X2}{c.B:X2}";
            win.Close();
        };
        await win.ShowDialog(owner);
        // result stays null when the dialog is closed by Cancel or otherwise without pressing "Use
        // colour".
        return result;
    }

    private sealed class RoomPalette : IColorPalette
    {
        private static readonly string[] Extra = { "#000000", "#1A1D21", "#2B2F36", "#FFFFFF" };
        /// <summary>
        /// Rebuilt on every access: the room palette first, then the four extra colours. With
        /// ShadeCount 1, GetColor ignores shadeIndex.
        /// </summary>
        private static string[] All => RoomConfig.Palette.Concat(Extra).ToArray();
        public int ColorCount => All.Length;
        public int ShadeCount => 1;
        public Color GetColor(int colorIndex, int shadeIndex) => Color.Parse(All[colorIndex]);
    }
}
