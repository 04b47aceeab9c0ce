/*
 * Builds the settings view in code. Local helpers create styled controls, register the named ones
 * in a new NameScope and attach their handlers. The scope is set on the view and completed only
 * after Content is assigned, so name lookups work only once this has finished.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace SoundFactory.Views;

public partial class SettingsView
{
    // Named controls used directly by the handlers
    private TextBlock WwisePath = null!;
    private Ellipse WwiseStatus = null!;
    private TextBlock WwiseStatusText = null!;
    private TextBlock VgmstreamPath = null!;
    private Ellipse VgmstreamStatus = null!;
    private TextBlock VgmstreamStatusText = null!;
    private TextBlock FfmpegPath = null!;
    private Ellipse FfmpegStatus = null!;
    private TextBlock FfmpegStatusText = null!;
    private TextBox OutputFolderText = null!;
    private TextBox SteamFolderText = null!;
    private TextBox BakeFolderText = null!;
    private TextBox LegacyWprojText = null!;
    /// <summary>
    /// Assigned in InitializeComponent. Each item keeps the platform name in Tag, separate from its
    /// longer display text.
    /// </summary>
    private ComboBox LegacyPlatformCombo = null!;

    // ==================== LAYOUT ====================

    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(T control, string name) where T : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        TextBlock Header(string text, bool visible = true) =>
            new TextBlock { Text = text, Classes = { "header" }, IsVisible = visible };

        Border Section(Control content, bool visible = true) =>
            new Border { Classes = { "section" }, IsVisible = visible, Child = content };

        Border Card(Control content) => new Border
        {
            Background = Brush.Parse("#1A1A1A"),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 5, 0, 0),
            Child = content
        };

        TextBlock Note(string text, double fontSize, double opacity, bool wrap = false) => new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Opacity = opacity,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
        };

        TextBlock Hint(string text)
        {
            var hint = Note(text, 11, 0.4, true);
            hint.Margin = new Thickness(28, 0, 0, 0);
            return hint;
        }

        TextBlock FieldLabel(string text) =>
            new TextBlock { Text = text, Opacity = 0.6, FontSize = 10, FontWeight = FontWeight.SemiBold };

        Button ActionButton(string text, EventHandler<RoutedEventArgs> handler, double horizontal = 12, double vertical = 4)
        {
            var button = new Button { Content = text, Padding = new Thickness(horizontal, vertical), FontSize = 11 };
            button.Click += handler;
            return button;
        }

        CheckBox Toggle(string name, string text, EventHandler<RoutedEventArgs> handler)
        {
            var check = Named(new CheckBox { Content = text, FontSize = 12 }, name);
            check.Click += handler;
            return check;
        }

        StackPanel StatusTitle(string title, Ellipse status) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            [Grid.ColumnProperty] = 0,
            Children =
            {
                status,
                new TextBlock { Text = title, Classes = { "label" }, FontWeight = FontWeight.SemiBold }
            }
        };

        TextBlock StatusText(string name) => Named(new TextBlock
        {
            Classes = { "label" },
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 10, 0),
            [Grid.ColumnProperty] = 1
        }, name);

        TextBlock PathText(string name)
        {
            var path = Named(new TextBlock { Classes = { "path" } }, name);
            path.Bind(ToolTip.TipProperty, new Binding(nameof(TextBlock.Text))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.Self)
            });
            return path;
        }

        TextBox FolderBox(string name, string watermark) =>
            Named(new TextBox { IsReadOnly = true, Watermark = watermark, FontSize = 11 }, name);

        Grid FolderRow(TextBox box, params Button[] buttons)
        {
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Margin = new Thickness(8, 0, 0, 0),
                [Grid.ColumnProperty] = 1
            };
            foreach (var button in buttons)
                buttonPanel.Children.Add(button);

            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children = { box, buttonPanel }
            };
        }

        void AddStorageRow(Grid grid, int row, string title, string sizeName, string countName,
            EventHandler<RoutedEventArgs> clearHandler, double rowSpacing, double buttonSpacing)
        {
            grid.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, 0, 0, rowSpacing),
                [Grid.RowProperty] = row,
                [Grid.ColumnProperty] = 0,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeight.SemiBold },
                    Named(Note("—", 10, 0.5), sizeName)
                }
            });

            grid.Children.Add(Named(new TextBlock
            {
                Text = "",
                FontSize = 10,
                Opacity = 0.4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, rowSpacing),
                [Grid.RowProperty] = row,
                [Grid.ColumnProperty] = 1
            }, countName));

            var clearButton = ActionButton("Clear", clearHandler);
            clearButton.VerticalAlignment = VerticalAlignment.Center;
            clearButton.Margin = new Thickness(0, 0, 0, buttonSpacing);
            Grid.SetRow(clearButton, row);
            Grid.SetColumn(clearButton, 2);
            grid.Children.Add(clearButton);
        }

        Background = Brush.Parse("#0A0A0B");

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("header"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 10))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("section"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brush.Parse("#2D2D2D")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(12)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 12))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.8),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("path"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(Visual.OpacityProperty, 0.5),
                new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0))
            }
        });
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("status"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 10d),
                new Setter(Layoutable.HeightProperty, 10d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Wwise installation
        WwiseStatus = Named(new Ellipse { Classes = { "status" } }, "WwiseStatus");
        WwiseStatusText = StatusText("WwiseStatusText");
        var detectWwiseButton = ActionButton("Detect", DetectWwise_Click);
        detectWwiseButton.Margin = new Thickness(0, 0, 5, 0);
        ToolTip.SetTip(detectWwiseButton, "Auto-detect Wwise installation");
        Grid.SetColumn(detectWwiseButton, 2);
        var browseWwiseButton = ActionButton("Browse Folder...", BrowseWwise_Click);
        ToolTip.SetTip(browseWwiseButton, "Select your Wwise installation folder");
        Grid.SetColumn(browseWwiseButton, 3);
        WwisePath = PathText("WwisePath");

        var wwisePanel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    Children = { StatusTitle("Wwise", WwiseStatus), WwiseStatusText, detectWwiseButton, browseWwiseButton }
                },
                WwisePath,
                Named(new StackPanel { Spacing = 2, Margin = new Thickness(0, 5, 0, 0) }, "WwiseDetails")
            }
        };

        // Other tools (hidden)
        VgmstreamStatus = Named(new Ellipse { Classes = { "status" } }, "VgmstreamStatus");
        VgmstreamStatusText = StatusText("VgmstreamStatusText");
        var browseVgmstreamButton = ActionButton("Browse...", BrowseVgmstream_Click);
        Grid.SetColumn(browseVgmstreamButton, 2);
        VgmstreamPath = PathText("VgmstreamPath");

        FfmpegStatus = Named(new Ellipse { Classes = { "status" } }, "FfmpegStatus");
        FfmpegStatusText = StatusText("FfmpegStatusText");
        var browseFfmpegButton = ActionButton("Browse...", BrowseFfmpeg_Click);
        Grid.SetColumn(browseFfmpegButton, 2);
        FfmpegPath = PathText("FfmpegPath");

        var otherToolsPanel = new StackPanel
        {
            Spacing = 15,
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                            Children = { StatusTitle("vgmstream", VgmstreamStatus), VgmstreamStatusText, browseVgmstreamButton }
                        },
                        VgmstreamPath
                    }
                },
                new Separator { Background = Brush.Parse("#404040") },
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                            Children = { StatusTitle("FFmpeg", FfmpegStatus), FfmpegStatusText, browseFfmpegButton }
                        },
                        FfmpegPath
                    }
                }
            }
        };

        // Conversion output
        OutputFolderText = FolderBox("OutputFolderText", "Same as input file (default)");
        var outputPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Note("Default output folder for converted WEM files:", 11, 0.7),
                FolderRow(OutputFolderText,
                    ActionButton("Browse...", BrowseOutputFolder_Click),
                    ActionButton("Clear", ClearOutputFolder_Click))
            }
        };

        // Steam games
        SteamFolderText = FolderBox("SteamFolderText", "Auto-detect (default)");
        var steamPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Note("Steam installation folder (for auto-detecting WWE 2K games):", 11, 0.7),
                FolderRow(SteamFolderText,
                    ActionButton("Browse...", BrowseSteamFolder_Click),
                    ActionButton("Auto-Detect", AutoDetectSteam_Click)),
                Named(Note("", 10, 0.6), "SteamGamesFound")
            }
        };

        // Bake folder
        BakeFolderText = FolderBox("BakeFolderText", "Not set — select your bake output folder");
        var bakePanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Note("Folder where mod files reside (e.g., MusicList.jsfb):", 11, 0.7),
                Note("SoundFactory will watch this folder and automatically merge new music entries into your library without wiping existing data.", 10, 0.4, true),
                FolderRow(BakeFolderText,
                    ActionButton("Browse...", BrowseBakeFolder_Click),
                    ActionButton("Clear", ClearBakeFolder_Click)),
                Named(Note("", 10, 0.6), "BakeFolderStatus")
            }
        };

        // Legacy Wwise project
        LegacyWprojText = FolderBox("LegacyWprojText", "Not set — browse to your Wwise 2015 .wproj file");
        LegacyPlatformCombo = Named(new ComboBox
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 160,
            [Grid.ColumnProperty] = 1
        }, "LegacyPlatformCombo");
        LegacyPlatformCombo.SelectionChanged += LegacyPlatformCombo_SelectionChanged;
        LegacyPlatformCombo.Items.Add(new ComboBoxItem { Content = "Windows (default — no license needed)", Tag = "Windows" });
        LegacyPlatformCombo.Items.Add(new ComboBoxItem { Content = "Xbox360 (requires license)", Tag = "Xbox360" });
        LegacyPlatformCombo.Items.Add(new ComboBoxItem { Content = "PS3 (requires license)", Tag = "PS3" });
        LegacyPlatformCombo.Items.Add(new ComboBoxItem { Content = "Wii (requires license)", Tag = "Wii" });

        var legacyPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Note("Wwise 2015/2016 .wproj used as an encoding template for legacy big-endian PCKs:", 11, 0.7),
                Note("Required for dropping non-RIFX audio into SvR 11 / WWE '12 / '13 PCKs. Create a project once in Wwise 2015 GUI with your target platform (Xbox 360 / PS3) activated and a single source WAV imported — SoundFactory will overwrite that WAV and run -GenerateSoundBanks automatically. Already-RIFX WEMs bypass this entirely.", 10, 0.4, true),
                FolderRow(LegacyWprojText,
                    ActionButton("Browse...", BrowseLegacyWproj_Click),
                    ActionButton("Clear", ClearLegacyWproj_Click)),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Platform:",
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 11,
                            Margin = new Thickness(0, 0, 8, 0),
                            [Grid.ColumnProperty] = 0
                        },
                        LegacyPlatformCombo
                    }
                },
                Named(Note("", 10, 0.6), "LegacyWprojStatus")
            }
        };

        // Storage management
        var storageGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0)
        };
        AddStorageRow(storageGrid, 0, "PCK Backups (.bak)", "StoragePckBackupsSize", "StoragePckBackupsCount", ClearPckBackups_Click, 10, 10);
        AddStorageRow(storageGrid, 1, "Custom Music Backups", "StorageCmmBackupsSize", "StorageCmmBackupsCount", ClearCmmBackups_Click, 10, 10);
        AddStorageRow(storageGrid, 2, "Replacement Metadata", "StorageMetadataSize", "StorageMetadataCount", ClearMetadata_Click, 10, 10);
        AddStorageRow(storageGrid, 3, "CMM Slot Metadata", "StorageCmmMetaSize", "StorageCmmMetaCount", ClearCmmMeta_Click, 10, 10);
        AddStorageRow(storageGrid, 4, "Label Overrides", "StorageLabelsSize", "StorageLabelsCount", ClearLabels_Click, 10, 10);
        AddStorageRow(storageGrid, 5, "Temp / Cache Files", "StorageTempSize", "StorageTempCount", ClearTemp_Click, 0, 10);
        AddStorageRow(storageGrid, 6, "Index Cache", "StorageIndexCacheSize", "StorageIndexCacheCount", ClearIndexCache_Click, 0, 0);

        var storagePanel = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                Note("SoundFactory data stored in AppData. PCK backups can be large — clear them if you need disk space.", 10, 0.4, true),
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Text = "Total AppData Usage", FontWeight = FontWeight.SemiBold, FontSize = 12 },
                        Named(Note("Calculating...", 11, 0.6), "StorageTotalSize"),
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 5,
                            Margin = new Thickness(0, 2, 0, 0),
                            Children =
                            {
                                ActionButton("Open Folder", OpenAppDataFolder_Click),
                                ActionButton("Refresh", RefreshStorage_Click)
                            }
                        }
                    }
                },
                new Border { Height = 1, Background = Brush.Parse("#3F3F46"), Opacity = 0.3 },
                storageGrid
            }
        };

        // Behavior
        var titantronCacheStatus = Named(new TextBlock
        {
            FontSize = 11,
            Opacity = 0.5,
            VerticalAlignment = VerticalAlignment.Center
        }, "TitantronCacheStatusText");

        var autoCacheCheck = Toggle("TitantronAutoCacheCheck", "Auto-cache videos for instant replay", TitantronAutoCache_Changed);
        autoCacheCheck.Margin = new Thickness(28, 4, 0, 0);

        var behaviorPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Header("Behavior"),
                Toggle("AlwaysOverwriteCheck", "Always overwrite — skip save dialog on replace", AlwaysOverwrite_Changed),
                Hint("When enabled, replacing sounds will overwrite the original PCK without asking. Backups are still created automatically."),
                Toggle("ControllerEnabledCheck", "Enable controller/gamepad support", ControllerEnabled_Changed),
                Hint("Disable to prevent gamepad detection and input polling. Requires restart to take effect."),
                Toggle("TitantronEnabledCheck", "Enable titantron video playback", TitantronEnabled_Changed),
                Hint("Shows YouTube entrance videos in the player bar when playing music. Right-click the video for link and cache options. Requires yt-dlp (auto-downloaded)."),
                autoCacheCheck,
                Hint("Downloads titantron videos in the background after first play. Subsequent plays load instantly from cache — no YouTube lookup needed."),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(28, 6, 0, 0),
                    Children =
                    {
                        ActionButton("Bundle Cached", BundleTitantrons_Click, 8, 3),
                        ActionButton("Import Bundle", ImportTitantronBundle_Click, 8, 3),
                        ActionButton("Clear Cache", ClearTitantronCache_Click, 8, 3),
                        titantronCacheStatus
                    }
                },
                Hint("Bundle exports cached titantrons to a zip you can share. Import loads a bundle from another user. Clear removes all cached videos."),
                Toggle("IndexCacheEnabledCheck", "Enable index cache for faster startup", IndexCacheEnabled_Changed),
                Hint("Caches parsed PCK data to disk so subsequent launches skip re-indexing. Disable if you experience stale data or broken entries after replacing sounds. Clearing the cache below also helps.")
            }
        };

        // Transcription (Whisper)
        var downloadModelButton = Named(ActionButton("Download small.en (~465MB)", DownloadWhisperModel_Click, 12, 6), "DownloadModelButton");
        downloadModelButton.Background = Brush.Parse("#052E16");
        downloadModelButton.Foreground = Brush.Parse("#22C55E");

        var whisperPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Header("Transcription (Whisper)"),
                Note("Auto-label sounds by transcribing audio with local AI. Place a GGML model file in Data/Whisper/.", 11, 0.5, true),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        Named(new ComboBox { MinWidth = 300, FontSize = 12 }, "WhisperModelCombo"),
                        ActionButton("Refresh", RefreshWhisperModels_Click, 12, 6),
                        ActionButton("Browse...", BrowseWhisperModel_Click, 12, 6),
                        downloadModelButton
                    }
                },
                Named(Note("No model loaded", 11, 0.4), "WhisperModelStatus"),
                Named(new ProgressBar
                {
                    IsVisible = false,
                    Minimum = 0,
                    Maximum = 100,
                    Height = 4,
                    Margin = new Thickness(0, 4, 0, 0)
                }, "WhisperDownloadProgress"),
                Note("Model downloads automatically on first use. Or download manually here.", 10, 0.3, true)
            }
        };

        // AI post-processing
        var providerCombo = Named(new ComboBox { MinWidth = 300, FontSize = 12 }, "LlmProviderCombo");
        providerCombo.SelectionChanged += LlmProvider_Changed;

        var apiKeyText = Named(new TextBox
        {
            PasswordChar = '•',
            RevealPassword = false,
            Watermark = "Paste your API key here...",
            FontSize = 12,
            [Grid.ColumnProperty] = 0
        }, "LlmApiKeyText");
        apiKeyText.LostFocus += LlmApiKey_Changed;

        var revealKeyButton = new Button
        {
            Content = "👁",
            Padding = new Thickness(8, 4),
            FontSize = 14,
            Background = Brush.Parse("#00FFFFFF"),
            Margin = new Thickness(4, 0, 0, 0),
            [Grid.ColumnProperty] = 1
        };
        revealKeyButton.Click += ToggleLlmKeyVisibility_Click;
        ToolTip.SetTip(revealKeyButton, "Show/hide key");

        var modelText = Named(new TextBox { Watermark = "Use default model", FontSize = 12 }, "LlmModelText");
        modelText.LostFocus += LlmModel_Changed;

        var endpointText = Named(new TextBox { Watermark = "http://localhost:11434", FontSize = 12 }, "LlmEndpointText");
        endpointText.LostFocus += LlmEndpoint_Changed;

        var testButton = Named(ActionButton("🧪 Test Connection", TestLlmConnection_Click, 12, 6), "LlmTestButton");
        testButton.Background = Brush.Parse("#052E16");
        testButton.Foreground = Brush.Parse("#22C55E");

        var llmPanel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Header("AI Post-Processing"),
                Note("Use an LLM to clean up Whisper's output — fixes misspelled names, filters hallucinations, and matches against the known roster. Optional: without this, SoundFactory uses built-in regex cleanup.", 11, 0.5, true),
                new StackPanel
                {
                    Spacing = 4,
                    Children = { FieldLabel("PROVIDER"), providerCombo }
                },
                Named(Note("", 10, 0.4, true), "LlmProviderHint"),
                Named(new StackPanel
                {
                    Spacing = 4,
                    IsVisible = false,
                    Children =
                    {
                        FieldLabel("API KEY"),
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children = { apiKeyText, revealKeyButton }
                        }
                    }
                }, "LlmApiKeyPanel"),
                Named(new StackPanel
                {
                    Spacing = 4,
                    IsVisible = false,
                    Children = { FieldLabel("MODEL (optional — leave blank for default)"), modelText }
                }, "LlmModelPanel"),
                Named(new StackPanel
                {
                    Spacing = 4,
                    IsVisible = false,
                    Children = { FieldLabel("ENDPOINT"), endpointText }
                }, "LlmEndpointPanel"),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 4, 0, 0),
                    Children =
                    {
                        testButton,
                        Named(new TextBlock
                        {
                            Text = "",
                            FontSize = 11,
                            Opacity = 0.6,
                            VerticalAlignment = VerticalAlignment.Center
                        }, "LlmTestStatus")
                    }
                }
            }
        };

        // Tool requirements
        var requirementsPanel = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Tool Requirements", FontWeight = FontWeight.SemiBold, FontSize = 11, Opacity = 0.7 },
                Note("• Wwise: Required for WAV→WEM conversion (select installation folder)", 11, 0.5, true),
                Note("• vgmstream: Required for WEM playback (place in vgmstream folder)", 11, 0.5, true),
                Note("• FFmpeg: Optional - NAudio handles most formats natively", 11, 0.5, true)
            }
        };

        var content = new StackPanel { Spacing = 5 };
        content.Children.AddRange(new Control[]
        {
            Header("Wwise Installation"),
            Section(wwisePanel),
            Header("Other Tools"),
            Section(otherToolsPanel),
            Header("Conversion Output"),
            Section(outputPanel),
            Header("Steam Games"),
            Section(steamPanel),
            Header("Bake Folder"),
            Section(bakePanel),
            Header("Legacy Wwise Project (SvR 11 / WWE '12 / '13)"),
            Section(legacyPanel),
            Header("Storage Management"),
            Section(storagePanel),
            Card(behaviorPanel),
            Card(whisperPanel),
            Card(llmPanel),
            Card(requirementsPanel)
        });

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children =
            {
                new ScrollViewer
                {
                    Padding = new Thickness(16),
                    Content = content,
                    [Grid.RowProperty] = 0
                },
                new Border
                {
                    Background = Brush.Parse("#1F1F1F"),
                    Padding = new Thickness(16, 12),
                    [Grid.RowProperty] = 1
                }
            }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
