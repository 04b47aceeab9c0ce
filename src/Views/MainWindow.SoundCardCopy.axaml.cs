/*
 * Handles two buttons that open secondary windows, and builds in code the button that shows one
 * sound item as a card. The dialogue handler reuses the window exposed through
 * DialogueWindow.Instance when it is non-null. The accessibility handler creates a new window on
 * every click. BuildSoundCard returns a new control tree on each call, and nothing is shared
 * between cards. Its text and visibility bindings read from the item that becomes the card's
 * DataContext. Two bindings climb to the hosting Window to reach PlaySoundCommand and
 * ShowCategories on that window's DataContext.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Styling;
using SoundFactory.ViewModels;
using SoundFactory.D;
using SoundFactory.D.Packs;
using SoundFactory.Views;

namespace SoundFactory.Views
{
    public partial class MainWindow : Window
    {
        // ==================== DialogueWindow Button Logic ====================
        private void DialogueFileButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // When Instance is non-null, the existing window is activated and the handler returns.
            // A click while that window is registered therefore brings it forward rather than
            // opening a second one.
            var dlg = SoundFactory.Views.DialogueWindow.Instance;
            if (dlg != null)
            {
                dlg.Activate();
                return;
            }
            // This line is reached only when Instance is null.
            var win = new SoundFactory.Views.DialogueWindow();
            win.Show();
        }

        // ==================== AccessibilityWindow Button Logic ====================
        private void AccessibilityButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // There is no instance check here, so each click creates and shows another
            // AccessibilityWindow.
            var acc = new SoundFactory.Views.AccessibilityWindow();
            acc.Show();
        }

        // ==================== Sound Card Layout ====================
        private static Button BuildSoundCard()
        {
            // The card has a fixed size of 220 by 140. The stretch alignments make the content
            // Grid fill the whole button, so children can anchor to the card's edges.
            var card = new Button
            {
                Margin = new Thickness(6),
                Width = 220,
                Height = 140,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            card.Classes.Add("sound-card");
            // FindAncestor with AncestorType Window walks up the tree from the card. The command
            // therefore resolves only after the card sits inside a Window, and it is read from
            // that window's DataContext.
            card.Bind(Button.CommandProperty, new Binding("DataContext.PlaySoundCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // An empty Binding() yields the card's own DataContext, so the sound item itself
            // becomes the command parameter.
            card.Bind(Button.CommandParameterProperty, new Binding());
            DragDrop.SetAllowDrop(card, true);
            // Tag is also bound to the item, so code that receives the card, such as drop
            // handling, can read the item from Tag.
            card.Bind(Control.TagProperty, new Binding());

            // The root Grid has no rows or columns, so every child shares one cell. Later children
            // draw above earlier ones: glow, then waveform, then content, then the play overlay.
            var root = new Grid();
            card.Content = root;

            // Glow outline
            var glow = new Border
            {
                CornerRadius = new CornerRadius(16),
                Margin = new Thickness(-2),
                Background = Brush.Parse("#00FFFFFF"),
                BorderThickness = new Thickness(2),
                BorderBrush = Brush.Parse("#FF22C55E")
            };
            // The negative margin pushes the border 2 pixels past the grid on every side. Its
            // background has zero alpha, so only the 2-pixel green outline shows.
            glow.Classes.Add("card-glow");
            root.Children.Add(glow);

            // Waveform decoration
            var waveform = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 16, 40),
                Spacing = 3
            };
            waveform.Classes.Add("waveform-deco");
            // There are seven bars, each 3 wide, with a spacing of 3. That gives a total width of
            // 7×3 + 6×3 = 39 pixels, anchored 16 from the right edge and 40 from the bottom.
            foreach (var barHeight in new double[] { 12, 20, 28, 18, 24, 14, 8 })
            {
                waveform.Children.Add(new Border
                {
                    Width = 3,
                    Height = barHeight,
                    Background = Brush.Parse("#FF22C55E"),
                    CornerRadius = new CornerRadius(2)
                });
            }
            root.Children.Add(waveform);

            // Content
            var content = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            // The rows "*,Auto" give the footer only the height it needs, and the header takes the
            // rest of the card.
            root.Children.Add(content);

            // With rows Auto,*,Auto, the title sits at the top and the path at the bottom. The
            // middle row stretches, and the stats panel is centred vertically within it.
            var header = new Grid
            {
                Margin = new Thickness(16, 12, 16, 8),
                RowDefinitions = new RowDefinitions("Auto,*,Auto")
            };
            Grid.SetRow(header, 0);
            content.Children.Add(header);

            // MaxWidth 185 keeps the title inside the header's usable width, which is 220 minus
            // the 16 + 16 margins, or 188. Longer names end in an ellipsis.
            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brush.Parse("#FFFAFAFA"),
                MaxWidth = 185
            };
            // Name, DurationText, FileSizeText and FilePath are all read from the card's item.
            // Until a DataContext is present, these TextBlocks stay empty.
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            Grid.SetRow(title, 0);
            header.Children.Add(title);

            var stats = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
            Grid.SetRow(stats, 1);
            header.Children.Add(stats);

            var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            stats.Children.Add(badges);

            var durationPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            durationPanel.Children.Add(new TextBlock
            {
                Text = "⏱",
                FontSize = 12,
                Foreground = Brush.Parse("#FF22C55E")
            });
            var durationText = new TextBlock
            {
                FontSize = 13,
                Foreground = Brush.Parse("#FF4ADE80"),
                FontWeight = FontWeight.SemiBold
            };
            durationText.Bind(TextBlock.TextProperty, new Binding("DurationText"));
            durationPanel.Children.Add(durationText);
            // Each badge wraps its icon and value in a rounded Border. The two badges are laid out
            // side by side with a spacing of 12.
            badges.Children.Add(new Border
            {
                Background = Brush.Parse("#FF052E16"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 5, 10, 5),
                Child = durationPanel
            });

            var sizePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            sizePanel.Children.Add(new TextBlock
            {
                Text = "💾",
                FontSize = 10,
                Foreground = Brush.Parse("#FF52525B")
            });
            var sizeText = new TextBlock
            {
                FontSize = 11,
                Foreground = Brush.Parse("#FF71717A")
            };
            sizeText.Bind(TextBlock.TextProperty, new Binding("FileSizeText"));
            sizePanel.Children.Add(sizeText);
            badges.Children.Add(new Border
            {
                Background = Brush.Parse("#FF1A1A1C"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 5, 8, 5),
                Child = sizePanel
            });

            var pathText = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#FF3F3F46"),
                FontFamily = new FontFamily("Consolas"),
                Opacity = 0.7
            };
            // The path is placed in the header's last Auto row, below the stretched stats row.
            pathText.Bind(TextBlock.TextProperty, new Binding("FilePath"));
            Grid.SetRow(pathText, 2);
            header.Children.Add(pathText);

            // Footer
            var footerGrid = new Grid();
            // Only the bottom two corners are rounded, with radius 16, to match the corner radius
            // of the glow outline.
            var footer = new Border
            {
                Padding = new Thickness(14, 8, 14, 8),
                CornerRadius = new CornerRadius(0, 0, 16, 16),
                Background = Brush.Parse("#FF0F0F10"),
                Child = footerGrid
            };
            Grid.SetRow(footer, 1);
            content.Children.Add(footer);

            var categoryText = new TextBlock
            {
                FontSize = 9,
                Foreground = Brush.Parse("#FF7C3AED"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 90,
                Opacity = 0.8
            };
            // The category sits at the right of the footer and is trimmed at 90 pixels.
            categoryText.Bind(TextBlock.TextProperty, new Binding("Category"));
            // Visibility follows the window's ShowCategories value, so every card's category shows
            // or hides together when that value changes.
            categoryText.Bind(Visual.IsVisibleProperty, new Binding("DataContext.ShowCategories")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            footerGrid.Children.Add(categoryText);

            var convertedPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // convertedPanel and originalPanel share one footer cell. Because they bind to
            // IsConverted and to its negation "!IsConverted", only one of them is visible for a
            // boolean value.
            convertedPanel.Bind(Visual.IsVisibleProperty, new Binding("IsConverted"));
            convertedPanel.Children.Add(new Border
            {
                Background = Brush.Parse("#FF22C55E"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = "✓",
                    FontSize = 10,
                    Foreground = Brush.Parse("#FF052E16"),
                    FontWeight = FontWeight.Bold
                }
            });
            var convertedText = new TextBlock
            {
                FontSize = 11,
                Foreground = Brush.Parse("#FF22C55E"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 140,
                VerticalAlignment = VerticalAlignment.Center
            };
            // ConvertedFormat is trimmed at 140 pixels so it stays short of the right-aligned
            // category text.
            convertedText.Bind(TextBlock.TextProperty, new Binding("ConvertedFormat"));
            convertedPanel.Children.Add(convertedText);
            footerGrid.Children.Add(convertedPanel);

            var originalPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            originalPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsConverted"));
            var formatText = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#FF71717A")
            };
            formatText.Bind(TextBlock.TextProperty, new Binding("Format"));
            originalPanel.Children.Add(new Border
            {
                Background = Brush.Parse("#FF1A1A1C"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 2, 6, 2),
                Child = formatText
            });
            var sampleRateText = new TextBlock
            {
                FontSize = 10,
                Foreground = Brush.Parse("#FF52525B"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // StringFormat appends the unit, so a SampleRate of 44100 is shown as "44100 Hz".
            sampleRateText.Bind(TextBlock.TextProperty, new Binding("SampleRate") { StringFormat = "{0} Hz" });
            originalPanel.Children.Add(sampleRateText);
            footerGrid.Children.Add(originalPanel);

            // Play overlay
            var playPanel = new Panel();
            // The inner disc is inset 2 pixels within the 56-pixel overlay, giving a 52-pixel
            // square. Its radius of 28 rounds it into a circle, and it is drawn at half opacity
            // over the outer fill.
            playPanel.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(28),
                Background = Brush.Parse("#FF16A34A"),
                Margin = new Thickness(2),
                Opacity = 0.5
            });
            // The path draws a right-pointing triangle in a 22 by 22 icon. The left margin of 3
            // shifts it slightly right of exact centre.
            playPanel.Children.Add(new PathIcon
            {
                Data = Geometry.Parse("M8 5v14l11-7z"),
                Width = 22,
                Height = 22,
                Foreground = Brush.Parse("#FF052E16"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 0, 0)
            });
            // A 56 by 56 border with a corner radius of 28 is a circle. The bottom margin of 10
            // removes space below the centring area, so the circle sits 5 pixels above the card's
            // vertical centre.
            var playOverlay = new Border
            {
                Background = Brush.Parse("#FF22C55E"),
                CornerRadius = new CornerRadius(28),
                Width = 56,
                Height = 56,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
                Child = playPanel
            };
            // The "play-overlay" class, like "sound-card", "card-glow" and "waveform-deco", lets
            // styles select this element by class.
            playOverlay.Classes.Add("play-overlay");
            root.Children.Add(playOverlay);

            // The card is returned without a DataContext. Its bindings resolve only once it
            // inherits one or is given one.
            return card;
        }
    }
}
