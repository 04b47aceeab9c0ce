/*
 * Implements the main window's drop-target lookup, its two modal dialogs, and its handlers for
 * double-taps, bulk replace, the overlay, exit and closing. Each dialog is built in code and keeps
 * its answer in a local variable. A button handler sets that variable before closing the window,
 * and the value is returned only after the awaited ShowDialog completes. Most handlers first check
 * that DataContext is a MainViewModel and do nothing otherwise. Playback, replacement and bulk
 * replace are passed on to that view model's commands and methods.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SoundFactory.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoundFactory.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Entries are lowercase with a leading dot, so a comparison against a file's extension has
        /// to include the dot and ignore case.
        /// </summary>
        private static readonly string[] AudioExtensions = { ".mp3", ".wav", ".ogg", ".flac", ".aiff", ".aif", ".m4a" };
        private static readonly string[] PckExtensions = { ".pck", ".bnk", ".wem" };

        // Walks up the parent chain from the drop target to find a Button tagged with a SoundEntry
        // or a control whose DataContext is a SoundEntry. Returns null if none is found.
        private static Models.SoundEntry? ResolveDragDropTarget(Control? source)
        {
            // This climbs the logical Parent chain, not the visual tree. The cast to Control ends
            // the walk at the first parent that is not a Control, as well as at the root.
            for (Control? c = source; c != null; c = c.Parent as Control)
            {
                // At each level the Tag check runs before the DataContext check, so a tagged
                // Button takes priority over an inherited DataContext on the same control.
                if (c is Button btn && btn.Tag is Models.SoundEntry entryFromTag)
                    return entryFromTag;
                // Windows are skipped so that a SoundEntry set as a window's DataContext is never
                // returned. On a Window the loop simply moves on to the next parent.
                if (c.DataContext is Models.SoundEntry entryFromDataContext && c is not Window)
                    return entryFromDataContext;
            }
            return null;
        }

        private async Task<bool> ShowAudioDropDialog(string audioPath, Models.SoundEntry target)
        {
            var dialog = new Window
            {
                Title = "Replace Sound",
                Width = 400,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
            };

            // Closing the dialog any way other than the Replace button, such as Cancel or the
            // title bar, leaves this false.
            var result = false;
            var btnCancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(20, 8) };
            var btnOk = new Button { Content = "Replace", Padding = new Avalonia.Thickness(20, 8) };

            btnCancel.Click += (_, _) => dialog.Close();
            // The flag is set before Close, so it already holds true when the awaited ShowDialog
            // below resumes.
            btnOk.Click += (_, _) => { result = true; dialog.Close(); };

            var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 15 };
            panel.Children.Add(new TextBlock { Text = $"Replace \"{target.Name}\" with:", FontWeight = Avalonia.Media.FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = Path.GetFileName(audioPath), Opacity = 0.7, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = "This will convert the audio to WEM and inject it into the PCK.", FontSize = 11, Opacity = 0.6, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
            panel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Children = { btnCancel, btnOk }
            });

            dialog.Content = panel;
            // The dialog is modal to this window and, through CenterOwner, is centered on it. The
            // method returns only once the dialog is closed.
            await dialog.ShowDialog(this);
            return result;
        }

        private async Task<Models.SoundEntry?> ShowSoundPickerDialog(MainViewModel vm)
        {
            var dialog = new Window
            {
                Title = "Select Sound to Replace",
                Width = 500,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            Models.SoundEntry? selected = null;

            // The list shows vm.Sounds directly and sits in grid row 1. That row is star-sized, so
            // the list fills whatever height the header and button rows leave.
            var listBox = new ListBox
            {
                ItemsSource = vm.Sounds,
                SelectionMode = SelectionMode.Single,
                [Avalonia.Controls.Grid.RowProperty] = 1,
                Margin = new Avalonia.Thickness(0, 0, 0, 10),
            };

            // Each row shows the name in a fixed 200-pixel column, followed by the dimmed file ID
            // and duration.
            listBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<Models.SoundEntry>((entry, _) =>
            {
                var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                stack.Children.Add(new TextBlock { Text = entry.Name, Width = 200 });
                stack.Children.Add(new TextBlock { Text = entry.FileIdDecimal, Opacity = 0.5 });
                stack.Children.Add(new TextBlock { Text = entry.DurationFormatted, Opacity = 0.5 });
                return stack;
            });

            var btnCancel = new Button { Content = "Cancel", Padding = new Avalonia.Thickness(20, 8) };
            var btnOk = new Button { Content = "Select", Padding = new Avalonia.Thickness(20, 8) };

            btnCancel.Click += (_, _) => dialog.Close();
            // If no row is selected, SelectedItem is null and the method returns null, the same
            // result as Cancel.
            btnOk.Click += (_, _) => { selected = listBox.SelectedItem as Models.SoundEntry; dialog.Close(); };

            var grid = new Avalonia.Controls.Grid
            {
                RowDefinitions = Avalonia.Controls.RowDefinitions.Parse("Auto,*,Auto"),
                Margin = new Avalonia.Thickness(15)
            };

            var header = new TextBlock { Text = "Select which sound to replace:", FontWeight = Avalonia.Media.FontWeight.Bold, Margin = new Avalonia.Thickness(0, 0, 0, 10) };
            // The header has no Grid.Row set, so it goes into row 0, the Auto row above the list.
            grid.Children.Add(header);
            grid.Children.Add(listBox);
            grid.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                [Avalonia.Controls.Grid.RowProperty] = 2,
                Children = { btnCancel, btnOk }
            });

            dialog.Content = grid;
            await dialog.ShowDialog(this);
            return selected;
        }

        private async void OnSoundDoubleClick(object? sender, TappedEventArgs e)
        {
            // Skip taps on a DataGrid header, which is rendered in the
            // DataGrid's tree and would otherwise trigger a Play.
            if (e.Source is Visual src)
            {
                Visual? v = src;
                // The walk returns on a column header and stops at the first DataGridRow. When it
                // stops on a row, v stays non-null.
                for (; v != null; v = v.GetVisualParent())
                {
                    if (v is DataGridColumnHeader) return;
                    if (v is DataGridRow) break;
                }
                // A null v means the tap came from outside any row, such as empty grid space, so
                // it is ignored.
                if (v == null) return;
            }

            // Playback uses the view model's current selection, not an item read from the tapped
            // row.
            if (DataContext is not MainViewModel vm || vm.SelectedSound is null) return;
            await vm.PlaySoundCommand.ExecuteAsync(vm.SelectedSound);
        }

        private async void OnBulkReplaceMenuClick(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm) return;

            var soundGrid = this.FindControl<DataGrid>("SoundGrid");
            if (soundGrid == null) return;

            var selected = new List<Models.SoundEntry>();
            // SelectedItems is untyped, so only SoundEntry items are kept.
            foreach (var item in soundGrid.SelectedItems)
                if (item is Models.SoundEntry s) selected.Add(s);

            if (selected.Count == 0)
            {
                vm.StatusText = "Bulk Replace: select one or more sounds first (Ctrl+Click or Shift+Click).";
                return;
            }
            // A single selection goes to the ordinary replace command with a null parameter
            // instead of opening the bulk view.
            if (selected.Count == 1)
            {
                // No point doing a bulk replace for a single sound.
                await vm.ReplaceSelectedCommand.ExecuteAsync(null);
                return;
            }

            // Two or more entries reach this call. They are passed in the grid's selection order.
            vm.OpenBulkReplaceView(selected);
        }


        private void TitantronOverlay_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // The command runs without a parameter, and without checking whether it can
                // execute.
                vm.OpenTitantronInBrowserCommand.Execute(null);
            }
        }

        private void OnExitClick(object? sender, RoutedEventArgs e)
        {
            // Shutdown happens only under a classic desktop lifetime. Under any other lifetime the
            // click does nothing.
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // The gamepad and the view model are disposed before the base closing logic runs. The
            // null-conditional call covers a gamepad field that was never assigned.
            _gamepad?.Dispose();
            if (DataContext is MainViewModel vm)
                vm.Dispose();
            base.OnClosing(e);
        }
    }
}
