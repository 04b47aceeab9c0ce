/*
 * Holds the main window's shared lookup tables and the item templates that are built in code
 * rather than markup, all as static fields used by every window instance. The target tile template
 * stacks a glow border behind a button inside one panel. A style on that border runs an endless
 * opacity pulse only while the panel is under the pointer. The button sends the item's Key to the
 * window view model's SelectTargetCommand. Its title color goes through StringToBrushConverter,
 * which turns a color string into a brush or returns null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Windows.Input;
using Avalonia.Media;
using SoundFactory.Models;
using SoundFactory.ViewModels;

namespace SoundFactory.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Loads the window's XAML markup; named controls and bindings declared there exist
            // only after this call returns.
            InitializeComponent();
        }

        // Chip color lookup
        private static readonly Dictionary<string, string> _chipColors = new()
        {
            ["NES"] = "#e74c3c", ["FDS"] = "#c0392b",
            ["Genesis"] = "#3498db", ["Sega CD"] = "#2980b9", ["Sega 32X"] = "#2980b9",
            ["SMS"] = "#2471a3", ["Game Gear"] = "#1f618d", ["SG-1000"] = "#2c3e50",
            ["SNES"] = "#8e44ad", ["Sufami Turbo"] = "#7d3c98",
            ["Game Boy"] = "#7f8c8d", ["MSX"] = "#e67e22", ["PC Engine"] = "#e67e22",
            ["Neo Geo Pocket"] = "#ff6f00", ["Neo Geo"] = "#ff6f00",
            ["WonderSwan"] = "#795548", ["Jaguar"] = "#4caf50",
            ["pico-8"] = "#1abc9c", ["Convert"] = "#666666"
        };

        // Brush for the selected card border only (subtle green tint, no opacity issues)
        private static readonly Color CardSelectedBorder = Color.FromRgb(39, 68, 39); // #274427
      
        // Glow color per font - base hue is full saturation, opacity is set dynamically
        private static readonly Dictionary<string, Color> FontGlowColors = new()
        {
            ["FactoryFont"]  = Color.FromRgb(0x55, 0x30, 0xA2),  // purple
            ["PressStart"]   = Color.FromRgb(0x99, 0xFF, 0xD7),  // green
            ["Chajabm"]      = Color.FromRgb(0x30, 0x88, 0xA2),  // light blue
            ["Decay"]        = Color.FromRgb(0x30, 0x88, 0xA2),  // light blue
            ["Molot"]        = Color.FromRgb(0x28, 0xD2, 0xFF),  // cyan
            ["RacingSansOne"]       = Color.FromRgb(0xDC, 0x7F, 0xF3),  // magenta
        };

        // Small caption text item
        private static readonly FuncDataTemplate<object> LabelTemplate = new((_, _) =>
        {
            // The template ignores both of its parameters and builds a fresh TextBlock for each
            // item it shows.
            var text = new TextBlock { FontSize = 11 };
            // The binding resolves against the item in the DataContext, so items without a Label
            // property show empty text.
            text.Bind(TextBlock.TextProperty, new Binding("Label"));
            return text;
        });

        // Horizontal row of items
        private static readonly FuncTemplate<Panel?> HorizontalItemsPanel = new(() =>
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 });

        // Target tile with a pulsing glow behind the button on hover
        private static readonly FuncDataTemplate<object> TargetTileTemplate = new((_, scope) =>
        {
            var panel = new Panel { Margin = new Thickness(1) };

            // Opacity 0 and a fully transparent background mean that only the BoxShadow shows, and
            // only once the hover style raises the opacity. Turning off hit testing keeps the glow
            // from catching clicks meant for the button above it.
            var glow = new Border
            {
                Name = "GlowLayer",
                CornerRadius = new CornerRadius(12),
                BoxShadow = BoxShadows.Parse("0 0 8 0 #6622c55e"),
                Background = new SolidColorBrush(Color.FromArgb(0, 255, 255, 255)),
                Opacity = 0,
                IsHitTestVisible = false
            };
            // Registering with the template's name scope lets the GlowLayer name be found within
            // this tile; when scope is null the registration is skipped.
            scope?.Register("GlowLayer", glow);

            // The selector matches this border only when it is a direct child of a Panel in the
            // pointerover state, so the pulse runs just while the tile is hovered.
            var glowStyle = new Style(x => x.OfType<Panel>().Class(":pointerover").Child().OfType<Border>().Name("GlowLayer"));
            // With Alternate playback the opacity climbs from 0.6 to 1 over 1.2 s, then falls back
            // over the next 1.2 s, a 2.4 s cycle. When the pointer leaves, the style no longer
            // matches and the opacity returns to its local 0.
            var pulse = new Animation
            {
                Duration = TimeSpan.FromSeconds(1.2),
                IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate,
                Easing = new SineEaseInOut()
            };
            pulse.Children.Add(new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(Visual.OpacityProperty, 0.6) } });
            pulse.Children.Add(new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(Visual.OpacityProperty, 1d) } });
            glowStyle.Animations.Add(pulse);
            glow.Styles.Add(glowStyle);
            panel.Children.Add(glow);

            var button = new Button
            {
                Padding = new Thickness(16, 10, 16, 10),
                CornerRadius = new CornerRadius(12),
                MinWidth = 100,
                MinHeight = 62,
                Background = new SolidColorBrush(Color.Parse("#12131A")),
                BorderBrush = new SolidColorBrush(Color.Parse("#1C2024")),
                BorderThickness = new Thickness(1),
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // The item itself is the DataContext, so the binding climbs to the nearest Window
            // ancestor to reach the command on the window's view model.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTargetCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // The item's Key becomes the argument passed to SelectTargetCommand when the button is
            // clicked.
            button.Bind(Button.CommandParameterProperty, new Binding("Key"));
            button.Bind(ToolTip.TipProperty, new Binding("Description"));
            // The style targets the ContentPresenter inside the button's template, so the green
            // fill is applied to that inner element while the button is hovered.
            button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(Color.Parse("#22C55E"))) }
            });

            var content = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };

            var title = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // A missing, empty or unparseable Color string reaches the converter and comes back as
            // null, so this binding supplies no brush.
            title.Bind(TextBlock.ForegroundProperty, new Binding("Color") { Converter = StringToBrushConverter.Instance });
            content.Children.Add(title);

            var caption = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.Parse("#E4E4E7")),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 120
            };
            caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
            content.Children.Add(caption);

            button.Content = content;
            panel.Children.Add(button);
            return panel;
        });

        // Wrapping row of items
        private static readonly FuncTemplate<Panel?> WrapItemsPanel = new(() =>
            new WrapPanel { Orientation = Orientation.Horizontal });

        // Static converter singleton
        internal sealed class StringToBrushConverter : IValueConverter
        {
            /// <summary>
            /// The converter holds no state, so every binding shares this one instance.
            /// </summary>
            public static readonly StringToBrushConverter Instance = new();
            public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            {
                // For example, "#22C55E" parses to a solid green brush. "notacolor" makes Parse
                // throw, the empty catch swallows the error, and the method falls through to null.
                // Null, empty strings and non-string values skip parsing entirely.
                if (value is string s && !string.IsNullOrEmpty(s))
                {
                    try { return SolidColorBrush.Parse(s); }
                    catch { }
                }
                return null;
            }
            /// <summary>
            /// Only one-way conversion is supported; a two-way binding that writes back through
            /// this converter throws.
            /// </summary>
            public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
                => throw new NotSupportedException();
        }
    }
}
