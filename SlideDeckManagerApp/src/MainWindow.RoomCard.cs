/*
 * Builds, entirely in code, the control tree for one room card, with every changing value bound to
 * the card's data context by property name. A borderless-padded card holds a coloured accent
 * strip, then a content stack with the room name, a main and a backup status pill, detail,
 * playback and warning lines, counts, a file list and three action buttons. The backup state
 * drives several paired bindings, each using HasBackupMachine and its negation, so exactly one of
 * each pair shows. Each button's Tag is bound to the whole data context, which puts the card's
 * room object on the button that raises Click.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SlideDeckManager.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// A stateless holder, so every call to Build yields a fresh, independent tree and cards
        /// never share controls.
        /// </summary>
        private static class RoomCardTemplate
        {
            /// <summary>
            /// Brushes looked up here are assigned once as plain values when the card is built, not
            /// as live resource references; a lookup result that is not an IBrush becomes null
            /// through the as cast.
            /// </summary>
            public static Control Build(MainWindow window)
            {
                // The window supplies the click handlers and the shared brush resources.

                var card = new Border
                {
                    Width = 400,
                    Margin = new Thickness(0, 0, 14, 14),
                    Padding = new Thickness(0, 0, 0, 0),
                    ClipToBounds = true
                };
                // Padding is zero so the accent strip spans the full card width, while the inner
                // content stack supplies its own inset; ClipToBounds keeps children drawn inside
                // the card's edge.
                card.Classes.Add("card");

                var layout = new StackPanel();
                card.Child = layout;

                var accentBar = new Border { Height = 5 };
                // All bindings resolve against the DataContext inherited by the card, so the strip
                // colour comes from the room's Brush property.
                accentBar[!Border.BackgroundProperty] = new Binding("Brush");
                layout.Children.Add(accentBar);

                var content = new StackPanel { Margin = new Thickness(16, 12, 16, 16) };
                layout.Children.Add(content);

                var nameText = new TextBlock
                {
                    FontSize = 17,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                nameText[!TextBlock.TextProperty] = new Binding("Name");
                content.Children.Add(nameText);

                var pills = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                content.Children.Add(pills);

                var mainPill = new Border
                {
                    Padding = new Thickness(9, 3, 9, 3),
                    Margin = new Thickness(0, 0, 8, 0)
                };
                mainPill.Classes.Add("pill");
                mainPill.Classes.Add("outline");
                // The tooltip sits on the whole pill, so hovering the dot or the text shows it.
                mainPill[!ToolTip.TipProperty] = new Binding("MainTooltip");
                pills.Children.Add(mainPill);

                var mainPillContent = new StackPanel { Orientation = Orientation.Horizontal };
                mainPill.Child = mainPillContent;

                var mainDot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                mainDot[!Shape.FillProperty] = new Binding("MainPillBrush");
                mainPillContent.Children.Add(mainDot);

                var mainPillText = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
                mainPillText[!TextBlock.TextProperty] = new Binding("MainPillText");
                mainPillContent.Children.Add(mainPillText);

                var backupPill = new Border { Padding = new Thickness(9, 3, 9, 3) };
                backupPill.Classes.Add("pill");
                backupPill.Classes.Add("outline");
                backupPill[!ToolTip.TipProperty] = new Binding("BackupTooltip");
                pills.Children.Add(backupPill);

                var backupPillContent = new StackPanel { Orientation = Orientation.Horizontal };
                backupPill.Child = backupPillContent;

                // A plain Panel stacks its children in the same spot, so the filled dot and the
                // hollow dot overlap and the visibility bindings decide which one is seen.
                var backupDots = new Panel
                {
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                backupPillContent.Children.Add(backupDots);

                var backupDot = new Ellipse { Width = 8, Height = 8 };
                backupDot[!Shape.FillProperty] = new Binding("BackupPillBrush");
                // Shown only when HasBackupMachine is true; the hollow dot below uses the negated
                // path, so exactly one dot is visible at a time.
                backupDot[!Visual.IsVisibleProperty] = new Binding("HasBackupMachine");
                backupDots.Children.Add(backupDot);

                var backupEmptyDot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Stroke = window.FindResource("MutedBrush") as IBrush,
                    StrokeThickness = 1.5
                };
                // The leading ! in the binding path negates the boolean, giving an outline-only
                // circle when there is no backup machine.
                backupEmptyDot[!Visual.IsVisibleProperty] = new Binding("!HasBackupMachine");
                backupDots.Children.Add(backupEmptyDot);

                var backupPillText = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
                backupPillText[!TextBlock.TextProperty] = new Binding("BackupPillText");
                // Muted without a backup machine, normal with one.
                backupPillText.BindClass("muted", new Binding("!HasBackupMachine"), null);
                // The two class bindings use opposite conditions, so exactly one of muted or
                // normal is applied; the null anchor means no anchor is supplied.
                backupPillText.BindClass("normal", new Binding("HasBackupMachine"), null);
                backupPillContent.Children.Add(backupPillText);

                var mainDetailText = new TextBlock
                {
                    FontSize = 12,
                    Margin = new Thickness(0, 10, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                mainDetailText[!TextBlock.TextProperty] = new Binding("MainDetail");
                // The foreground is bound rather than fixed, so the detail colour follows the
                // room's main-machine state.
                mainDetailText[!TextBlock.ForegroundProperty] = new Binding("MainDetailBrush");
                mainDetailText[!ToolTip.TipProperty] = new Binding("MainTooltip");
                content.Children.Add(mainDetailText);

                var backupDetailText = new TextBlock
                {
                    Foreground = window.FindResource("MutedBrush") as IBrush,
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                backupDetailText[!TextBlock.TextProperty] = new Binding("BackupDetail");
                backupDetailText[!ToolTip.TipProperty] = new Binding("BackupTooltip");
                // Hidden entirely when there is no backup machine, so the card does not reserve
                // space for an empty line.
                backupDetailText[!Visual.IsVisibleProperty] = new Binding("HasBackupMachine");
                content.Children.Add(backupDetailText);

                var playbackText = new TextBlock
                {
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                playbackText[!TextBlock.TextProperty] = new Binding("PlaybackText");
                // Colour, like the text, comes from the room, letting playback state change how
                // the line looks.
                playbackText[!TextBlock.ForegroundProperty] = new Binding("PlaybackBrush");
                content.Children.Add(playbackText);

                var backupWarningText = new TextBlock
                {
                    Foreground = window.FindResource("WarningBrush") as IBrush,
                    FontSize = 12,
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                backupWarningText[!TextBlock.TextProperty] = new Binding("BackupWarning");
                // The warning colour is fixed from resources; only text and visibility depend on
                // the room, and the line is hidden unless HasBackupWarning is true.
                backupWarningText[!Visual.IsVisibleProperty] = new Binding("HasBackupWarning");
                content.Children.Add(backupWarningText);

                var countsText = new TextBlock
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    FontWeight = FontWeight.SemiBold
                };
                countsText[!TextBlock.TextProperty] = new Binding("Counts");
                content.Children.Add(countsText);

                var filesHeaderText = new TextBlock { Margin = new Thickness(0, 12, 0, 4) };
                filesHeaderText.Classes.Add("label");
                filesHeaderText[!TextBlock.TextProperty] = new Binding("FilesHeader");
                content.Children.Add(filesHeaderText);

                // Each entry of the room's Files collection is drawn with ItemRowTemplate, so rows
                // follow that template rather than anything defined here.
                var filesList = new ItemsControl
                {
                    ItemTemplate = ItemRowTemplate
                };
                filesList[!ItemsControl.ItemsSourceProperty] = new Binding("Files");
                content.Children.Add(filesList);

                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 12, 0, 0),
                    Spacing = 8
                };
                content.Children.Add(actions);

                var openShareButton = new Button { Content = "Open share" };
                openShareButton.Click += window.OpenShare_Click;
                // An empty Binding has no path and therefore binds to the DataContext itself,
                // putting the room object into Tag for the click handler to find on the sender.
                openShareButton[!Control.TagProperty] = new Binding();
                actions.Children.Add(openShareButton);

                var showDecksButton = new Button { Content = "Show decks" };
                showDecksButton.Click += window.ShowRoomDecks_Click;
                // Same pattern as above: the handler is attached directly to the window instance
                // passed in, and Tag carries the room.
                showDecksButton[!Control.TagProperty] = new Binding();
                actions.Children.Add(showDecksButton);

                var collectButton = new Button { Content = "Collect" };
                collectButton.Click += window.CollectRoom_Click;
                collectButton[!Control.TagProperty] = new Binding();
                // This tooltip is a fixed string, unlike the pill tooltips, which are bound per
                // room.
                ToolTip.SetTip(collectButton, "Copy this room's decks folder to this computer");
                actions.Children.Add(collectButton);

                // Only the outer Border is returned; every other control is reachable only through
                // it.
                return card;
            }
        }
    }
}
