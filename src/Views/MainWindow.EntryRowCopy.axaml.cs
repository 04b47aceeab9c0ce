/*
 * Builds the visual row for one entry in a list: a two-column grid with a title and subtitle
 * stacked on the left and a duration on the right. Each text is bound by path, so the row shows
 * whatever item becomes its DataContext.
 */
using SoundFactory.Editor;
using SoundFactory.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using SoundFactory.Services;
using SoundFactory.Models;
using SoundFactory.ViewModels;
using SoundFactory.Views;

namespace SoundFactory.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private static Grid BuildEntryItem()
    {
        // With "*,Auto", the right column takes only its content's width and the left column gets
        // the rest, so a long title is trimmed with an ellipsis instead of pushing the duration
        // aside.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var textStack = new StackPanel();

        var title = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE4, 0xE4, 0xE7)),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The binding has no explicit source, so it resolves against the DataContext the grid
        // inherits.
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        textStack.Children.Add(title);

        var subtitle = new TextBlock
        {
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(0x3F, 0x3F, 0x46))
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Detail"));
        textStack.Children.Add(subtitle);

        grid.Children.Add(textStack);

        var value = new TextBlock
        {
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0x52, 0x52, 0x5B)),
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // Without this call the value would default to column 0 and overlap the text stack.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("DurationText"));
        grid.Children.Add(value);

        return grid;
    }
}
