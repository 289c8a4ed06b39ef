/*
 * Builds themed message windows: a coloured dot and title, an optional selectable message, an
 * optional extra control and a button row. Build returns the window and hands back its OK button,
 * and callers attach their own click handling to it. Show wires that button into a yes/no result
 * for Info and Confirm. Prompt adds a text box with empty-input and custom validation. When there
 * is no owner window, the dialog is shown non-modally. Show then returns false at once, while
 * Prompt waits for the window to close.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SlideDeckManager.Services;
using static SlideDeckManager.Services.Imaging;

namespace SlideDeckManager.App;

/// <summary>
/// Message boxes in the app's theme.
/// </summary>
public static class Dlg
{
    public enum Kind { Info, Warning, Danger, Success }

    /// <summary>
    /// Info, and any value without its own case, uses AccentBrush. The cast assumes the theme
    /// defines each of these keys.
    /// </summary>
    private static IBrush BrushFor(Kind k) => (IBrush)Application.Current!.FindResource(k switch
    {
        Kind.Warning => "WarningBrush", Kind.Danger => "DangerBrush",
        Kind.Success => "SuccessBrush", _ => "AccentBrush",
    })!;

    /// <summary>
    /// Build wires only Cancel and Escape, which close the window. OK does nothing until the caller
    /// attaches a handler. The extra control sits between the message and the buttons.
    /// </summary>
    public static Window Build(string title, string message, Kind kind, string ok, string? cancel,
        out Button okButton, Control? extra = null)
    {
        var win = new Window
        {
            Title = title, Width = 480, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };

        // IsDefault lets Enter press OK.
        okButton = new Button { Content = ok, MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Danger dialogs style OK with the "danger" class, and every other kind uses "primary".
        okButton.Classes.Add(kind == Kind.Danger ? "danger" : "primary");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        if (cancel is not null)
        {
            // IsCancel lets Escape press Cancel. The window's own Escape handler covers dialogs
            // that have no Cancel button.
            var c = new Button { Content = cancel, MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
            c.Click += (_, _) => win.Close();
            buttons.Children.Add(c);
        }
        buttons.Children.Add(okButton);

        // Title with its coloured dot on one row.
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children =
        {
            new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
                Background = BrushFor(kind), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, MaxWidth = 400 },
        } };

        var body = new StackPanel { Margin = new Thickness(24, 20), Children = { titleRow } };
        if (!string.IsNullOrEmpty(message))
        {
            // Selectable, so an error message can be copied.
            var msg = new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0), LineHeight = 19 };
            // A long message scrolls inside the dialog.
            if (message.Length > 900)
                body.Children.Add(new ScrollViewer { Content = msg, MaxHeight = 420 });
            else
                body.Children.Add(msg);
        }
        if (extra is not null) body.Children.Add(extra);
        body.Children.Add(buttons);

        win.Content = body;
        // Closing by Escape leaves any caller's result at its initial value.
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        return win;
    }

    /// <summary>
    /// The result is true only when OK is clicked. Cancel, Escape or closing from the title bar all
    /// leave it false.
    /// </summary>
    private static async Task<bool> Show(Window? owner, string title, string message, Kind kind, string ok, string? cancel)
    {
        var result = false;
        var win = Build(title, message, kind, ok, cancel, out var okBtn);
        okBtn.Click += (_, _) => { result = true; win.Close(); };
        // With no owner, the window is shown and false is returned immediately, without waiting
        // for any click.
        if (owner is null) { win.Show(); return false; }
        await win.ShowDialog(owner);
        return result;
    }

    public static Task Info(Window? owner, string title, string message, Kind kind = Kind.Info)
        => Show(owner, title, message, kind, "OK", null);

    /// <summary>
    /// Defaults to the Warning kind. Callers get true only for an OK click on an owned dialog.
    /// </summary>
    public static Task<bool> Confirm(Window? owner, string title, string message, string ok = "OK",
        string cancel = "Cancel", Kind kind = Kind.Warning)
        => Show(owner, title, message, kind, ok, cancel);

    /// <param name="password"><c>TextBox</c> just hides the characters ; that's all
    /// Avalonia has for it.</param>
    public static async Task<string?> Prompt(Window? owner, string title, string message, string initial = "",
        bool required = false, string ok = "OK", bool password = false, Func<string, string?>? validate = null,
        bool multiline = false)
    {
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 14, 0, 0) };
        if (password) box.PasswordChar = '●';
        if (multiline) { box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; }
        var error = new TextBlock { Foreground = BrushFor(Kind.Danger), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0), IsVisible = false };
        var content = new StackPanel { Children = { box, error } };

        string? result = null;
        var win = Build(title, message, Kind.Info, ok, "Cancel", out var okBtn, content);
        void Submit()
        {
            // Input is trimmed, so "  Room 4 " becomes "Room 4". Password input is kept exactly as
            // typed.
            var v = box.Text?.Trim() ?? "";
            if (password) v = box.Text ?? "";   // no trimming passwords

            // The required check runs first. Otherwise validate returns null to accept the value,
            // or a message to reject it. Without required, empty input still goes through
            // validate.
            var problem = required && v.Length == 0 ? "This can't be empty." : validate?.Invoke(v);
            if (problem is not null)
            {
                error.Text = problem; error.IsVisible = true;
                // On rejection the window stays open with the message shown and focus back in the
                // box.
                box.Focus(); return;
            }
            result = v;
            win.Close();
        }
        okBtn.Click += (_, _) => Submit();
        // Selecting all on open means typing replaces the initial text.
        win.Opened += (_, _) => { box.Focus(); box.SelectAll(); };
        // Without an owner the dialog can't be modal, so it shows non-modally and the answer is
        // awaited until the window closes.
        if (owner is null)
        {
            // The non-modal path awaits the Closed event. Result stays null unless a valid Submit
            // ran before the close.
            var closed = new TaskCompletionSource();
            win.Closed += (_, _) => closed.TrySetResult();
            win.Show();
            await closed.Task;
        }
        else await win.ShowDialog(owner);
        return result;
    }
}
