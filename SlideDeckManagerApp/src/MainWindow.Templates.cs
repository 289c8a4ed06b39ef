/*
 * Two static templates build list-item controls in code, binding by property name to whatever
 * object is the item. ItemRowTemplate lays out Name over Detail in a stretching column, with Flag,
 * coloured by FlagBrush, in a fixed-width column on the right. LabelTemplate shows only the item's
 * Label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SlideDeckManager.App;

public partial class MainWindow : Window
{
    // name over detail on the left, the flag on the right
    private static readonly FuncDataTemplate<object> ItemRowTemplate = new((_, _) =>
    {
        // Long names are cut with an ellipsis, and the tooltip, bound to the same property, still
        // shows the whole name.
        var name = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!ToolTip.TipProperty] = new Binding("Name"),
        };
        var detail = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Detail"),
            FontSize = 11,
        };
        detail.Classes.Add("muted");

        var flag = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Flag"),
            [!TextBlock.ForegroundProperty] = new Binding("FlagBrush"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 2, 0, 0),
        };
        // The flag sits in the Auto column, so the star column gets only the width that is left,
        // which is what makes the name trimming take effect.
        Grid.SetColumn(flag, 1);

        var grid = new Grid
        {
            Margin = new Thickness(0, 3, 0, 3),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        grid.Children.Add(new StackPanel { Children = { name, detail } });
        grid.Children.Add(flag);
        return grid;
    });

    private static readonly FuncDataTemplate<object> LabelTemplate = new((_, _) =>
        new TextBlock { [!TextBlock.TextProperty] = new Binding("Label") });
}
