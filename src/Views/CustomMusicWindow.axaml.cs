/*
 * Connects this window to a view model that receives the window itself plus any shared music list,
 * file-id index, pck path and game name. The constructor wires drag-and-drop, the slot search box,
 * a jump-to-top button and the view model's refresh event. Handlers either pass input to the view
 * model or move the slot grid's scroll position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SoundFactory.Services;
using SoundFactory.ViewModels;

namespace SoundFactory.Views
{
    public partial class CustomMusicWindow : Window
    {
        private readonly CustomMusicWindowViewModel _viewModel;

        public CustomMusicWindow(
            MusicListService? sharedMusicList = null,
            Dictionary<uint, int>? sharedFileIdToIndex = null,
            string? sharedMusicPckPath = null,
            string? sharedGameName = null)
        {
            InitializeComponent();
            _viewModel = new CustomMusicWindowViewModel(this,
                sharedMusicList, sharedFileIdToIndex, sharedMusicPckPath, sharedGameName);
            DataContext = _viewModel;

            // Drag-and-drop
            AddHandler(DragDrop.DropEvent, OnDrop);
            AddHandler(DragDrop.DragOverEvent, OnDragOver);

            // Slot search box wiring
            var searchBox = this.FindControl<TextBox>("SlotSearchBox");
            // FindControl returns null when the name is missing from the markup, so that wiring
            // step is skipped instead of throwing.
            if (searchBox != null)
            {
                // Null text is sent as an empty string, so the view model always gets a non-null
                // query.
                searchBox.TextChanged += (s, e) =>
                    _viewModel.OnSlotSearchChanged(searchBox.Text ?? "");
            }

            // Wire up Jump to Top button
            var jumpBtn = this.FindControl<Button>("JumpToTopButton");
            if (jumpBtn != null)
            {
                jumpBtn.Click += (s, e) => ScrollSlotGridToTop();
            }

            // Wire up scroll preservation for slot list refresh
            _viewModel.SlotListRefreshed += AnchorScrollAfterRefresh;
        }

        /// <summary>Scroll the slot DataGrid back to the very top.</summary>
        private void ScrollSlotGridToTop()
        {
            var dg = this.FindControl<DataGrid>("SlotDataGrid");
            if (dg != null && _viewModel.Slots.Count > 0)
            {
                dg.ScrollIntoView(_viewModel.Slots[0], null);
            }
        }

        /// <summary>
        /// After a slot list refresh, scroll the DataGrid so the selected
        /// (or otherwise the first) item remains in the viewport.
        /// </summary>
        private void AnchorScrollAfterRefresh()
        {
            var dg = this.FindControl<DataGrid>("SlotDataGrid");
            // This guard ensures Slots[0] exists below; with no selection, the grid anchors to the
            // first slot.
            if (dg == null || _viewModel.Slots.Count == 0) return;

            // Try to keep the currently-selected slot in view
            var selected = _viewModel.SelectedSlot ?? _viewModel.Slots[0];
            dg.ScrollIntoView(selected, null);
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            // Every drag is offered as a copy without checking its contents; filtering happens in
            // OnDrop.
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }

        private async void OnDrop(object? sender, DragEventArgs e)
        {
            e.Handled = true;
            var files = e.Data?.GetFiles();
            if (files == null) return;

            // Items without a local path are skipped; for example, three dropped items where one
            // has no local path forward two paths.
            var paths = files
                .Select(f => f.Path?.LocalPath)
                .Where(p => !string.IsNullOrEmpty(p))
                .Cast<string>()
                .ToArray();

            // When no item had a local path, the view model is not called.
            if (paths.Length > 0)
                await _viewModel.HandleFilesDroppedAsync(paths);
        }
    }
}
