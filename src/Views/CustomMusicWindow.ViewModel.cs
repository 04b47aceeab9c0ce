using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using SoundFactory.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VlcMedia = LibVLCSharp.Shared.Media;
using VlcMediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace SoundFactory.Views;

public partial class CustomMusicWindowViewModel : ObservableObject, IDisposable
{
    // ── helpers ───────────────────────────────────────────────────
    internal static TextBlock MakeHintLabel(string text)
    {
        // Builds a new TextBlock on every call, so each label can go into its own parent; the
        // margin puts 8 units above the hint and 2 below, setting it apart from whatever sits
        // above it.
        var tb = new TextBlock
        {
            Text = text, FontSize = 12,
            Foreground = Brush.Parse("#71717a"),
            Margin = new Thickness(0, 8, 0, 2),
        };
        return tb;
    }

    internal static TextBlock MakeValueLabel(string text)
    {
        // The font family string names Consolas first and falls back to the generic monospace
        // family where Consolas is not installed.
        var tb = new TextBlock
        {
            Text = text,
            Foreground = Brush.Parse("#e4e4e7"),
            FontFamily = new FontFamily("Consolas, monospace"),
        };
        return tb;
    }
}
