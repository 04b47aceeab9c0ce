/*
 * Shows the Steam games that SteamGameService finds, and lets the user pick one PCK file from them
 * as a dialog result. On construction the window shows the detected Steam path and builds one card
 * per game. Each card has a tile for every PCK file, grouped under category headers. Clicking a
 * tile stores its full path and closes the window with that path, while Cancel closes with null.
 * Configure and Refresh rebuild the list by calling the service's scan again.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SoundFactory.Services;

namespace SoundFactory.Views
{
    public partial class SteamBrowserWindow : Window
    {
        /// <summary>
        /// Holds the Steam path and does the scanning; every refresh goes through this one
        /// instance, so a path set by Configure applies to later scans.
        /// </summary>
        private readonly SteamGameService _steamService;
        /// <summary>
        /// Stays null until a tile is clicked, and is set back to null by Cancel.
        /// </summary>
        private string? _selectedPckPath;

        public string? SelectedPckPath => _selectedPckPath;

        public SteamBrowserWindow()
        {
            // Must run before the two calls below, because their FindControl lookups need the
            // named controls from the markup; without them both methods return early and show
            // nothing.
            InitializeComponent();
            _steamService = new SteamGameService();
            UpdateSteamPathDisplay();
            RefreshGames();
        }

        private void UpdateSteamPathDisplay()
        {
            var steamPathText = this.FindControl<TextBlock>("SteamPathText");
            if (steamPathText == null) { return; }

            if (_steamService.IsSteamDetected)
            {
                steamPathText.Text = $"Steam: {_steamService.SteamPath}";
            }
            else
            {
                steamPathText.Text = "Steam path not configured";
            }
        }

        private void RefreshGames()
        {
            var contentPanel = this.FindControl<StackPanel>("ContentPanel");
            var emptyMessage = this.FindControl<TextBlock>("EmptyMessage");

            if (contentPanel == null || emptyMessage == null) { return; }

            // Clear existing content except empty message
            foreach (var child in contentPanel.Children.Where(c => c != emptyMessage).ToList())
            {
                // Removes from a ToList copy so the Children collection is not changed while it is
                // being enumerated; the empty message stays in place so it can be toggled.
                contentPanel.Children.Remove(child);
            }

            // Scans again on every call, so cards always match the service's current Steam path.
            var games = _steamService.ScanForGames();

            // With no games, only the empty message is shown and no cards are added.
            if (games.Count == 0)
            {
                emptyMessage.IsVisible = true;
                return;
            }

            emptyMessage.IsVisible = false;

            foreach (var game in games)
            {
                contentPanel!.Children.Add(CreateGameCard(game));
            }
        }

        /// <summary>
        /// Builds the card: a header with the name, install path and file count, then one section
        /// per category, each a wrapping row of tiles.
        /// </summary>
        private Control CreateGameCard(SteamGameService.GameInfo game)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#2D2D30")),
                BorderBrush = new SolidColorBrush(Color.Parse("#3F3F46")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15),
                Margin = new Thickness(5, 10, 5, 5)
            };

            var panel = new StackPanel();

            // Header with game name and path
            var headerGrid = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("*,Auto")
            };

            var infoPanel = new StackPanel();
            infoPanel.Children.Add(new TextBlock
            {
                Text = $"🎮 {game.Name}",
                FontSize = 18,
                FontWeight = FontWeight.Bold
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = game.InstallPath,
                FontSize = 11,
                Opacity = 0.5,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = $"{game.PckFiles.Count} PCK files found",
                FontSize = 12,
                Opacity = 0.7,
                Margin = new Thickness(0, 4, 0, 0)
            });

            // The info panel sits in the star column, which takes the width left after the Auto
            // column.
            Grid.SetColumn(infoPanel, 0);
            headerGrid.Children.Add(infoPanel);

            panel.Children.Add(headerGrid);

            // PCK files list - grouped by category
            var groupedFiles = game.PckFiles.GroupBy(f => f.Category).OrderBy(g => g.Key);

            // Categories are sorted by key, so files tagged "Voice" and "Music" appear under Music
            // first; within a group, files keep their scan order.
            foreach (var category in groupedFiles)
            {
                // Category header
                panel.Children.Add(new TextBlock
                {
                    Text = category.Key,
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    Opacity = 0.8,
                    Margin = new Thickness(0, 12, 0, 6)
                });

                // PCK tiles for this category
                var wrapPanel = new WrapPanel
                {
                    Orientation = Orientation.Horizontal
                };

                foreach (var pck in category)
                {
                    var tile = CreatePckTile(pck);
                    wrapPanel.Children.Add(tile);
                }

                panel.Children.Add(wrapPanel);
            }

            border.Child = panel;
            return border;
        }

        private Button CreatePckTile(SteamGameService.PckFileInfo pck)
        {
            var button = new Button();
            button.Classes.Add("pck-tile");
            // The Tag carries the full path that PckTile_Click reads back.
            button.Tag = pck.FullPath;
            button.MinWidth = 200;
            button.MaxWidth = 280;

            var panel = new StackPanel { Spacing = 2 };

            panel.Children.Add(new TextBlock
            {
                Text = pck.FileName,
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            panel.Children.Add(new TextBlock
            {
                Text = pck.SizeDisplay,
                FontSize = 11,
                Opacity = 0.6
            });

            // Show relative path if in subdirectory
            var relativeDir = System.IO.Path.GetDirectoryName(pck.RelativePath);
            // GetDirectoryName gives an empty string for a bare name such as "a.pck", so no extra
            // line is added; "sfx/a.pck" adds "sfx".
            if (!string.IsNullOrEmpty(relativeDir))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = relativeDir,
                    FontSize = 10,
                    Opacity = 0.4,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }

            button.Content = panel;
            button.Click += PckTile_Click;

            return button;
        }

        private void PckTile_Click(object? sender, RoutedEventArgs e)
        {
            // Only a Button whose Tag is a string is handled; any other sender is ignored.
            if (sender is Button button && button.Tag is string path)
            {
                _selectedPckPath = path;
                // Passes the path as the result to whoever awaited this window as a dialog.
                Close(_selectedPckPath);
            }
        }

        private void Refresh_Click(object? sender, RoutedEventArgs e)
        {
            RefreshGames();
            var statusText = this.FindControl<TextBlock>("StatusText");
            if (statusText != null)
            {
                // The status counts come from a scan of their own, taken after the list above was
                // rebuilt.
                var games = _steamService.ScanForGames();
                // For two games with 3 and 5 files this reads "Found 2 games with 8 PCK files".
                statusText.Text = $"Found {games.Count} games with {games.Sum(g => g.PckFiles.Count)} PCK files";
            }
        }

        /// <summary>
        /// An async void handler, so the UI stays responsive while the folder picker is open.
        /// </summary>
        private async void Configure_Click(object? sender, RoutedEventArgs e)
        {
            var storageProvider = StorageProvider;
            var result = await storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Steam Installation Folder",
                AllowMultiple = false
            });

            // The picker returns an empty list when dismissed, in which case nothing changes.
            if (result.Count > 0)
            {
                // LocalPath turns the picked folder's URI into a file-system path for the service.
                _steamService.SetSteamPath(result[0].Path.LocalPath);
                UpdateSteamPathDisplay();
                RefreshGames();
            }
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            // Cleared so that SelectedPckPath reads null after a cancel, even if it was set
            // earlier.
            _selectedPckPath = null;
            Close(null);
        }
    }
}
