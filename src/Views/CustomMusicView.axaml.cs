using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using SoundFactory.Services;

namespace SoundFactory.Views;

public partial class CustomMusicView : UserControl
{
    private CustomMusicWindowViewModel? _viewModel;

    public CustomMusicView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Initialize with shared MusicListService and related music.pck data.
    /// </summary>
    public void Initialize(MusicListService? sharedMusicList = null, Dictionary<uint, int>? sharedFileIdToIndex = null, string? sharedMusicPckPath = null, string? sharedGameName = null)
    {
        // Repeat calls return here so the drop, drag-over, search and refresh handlers are
        // attached only once.
        if (_viewModel != null) return; // Already initialized

        // Null if the control is not yet in a visual tree, so call this after it is attached, or
        // the view model gets no window.
        var window = TopLevel.GetTopLevel(this) as Window;
        _viewModel = new CustomMusicWindowViewModel(window, sharedMusicList, sharedFileIdToIndex, sharedMusicPckPath, sharedGameName);
        DataContext = _viewModel;

        // Drag-and-drop support for files dropped onto the UserControl
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Wire up the slot search TextBox
        var searchBox = this.FindControl<TextBox>("SlotSearchBox");
        if (searchBox != null)
        {
            searchBox.TextChanged += (_, _) =>
            {
                // A null Text is passed on as an empty string.
                _viewModel.OnSlotSearchChanged(searchBox.Text ?? "");
            };
        }

        // Wire up the Top jump button — scrolls DataGrid to first item
        var jumpBtn = this.FindControl<Button>("JumpToTopButton");
        if (jumpBtn != null)
        {
            jumpBtn.Click += (_, _) =>
            {
                ScrollSlotGridToTop();
            };
        }

        // Subscribe to list refresh events for scroll position anchoring
        _viewModel.SlotListRefreshed += AnchorScrollAfterRefresh;
    }

    private void ScrollSlotGridToTop()
    {
        var dataGrid = this.FindControl<DataGrid>("SlotDataGrid");
        // Without the count check, Slots[0] would throw on an empty list.
        if (dataGrid != null && _viewModel != null && _viewModel.Slots.Count > 0)
        {
            dataGrid.ScrollIntoView(_viewModel.Slots[0], null);
        }
    }

    /// <summary>
    /// Anchor scroll position after a sort/search refresh.
    /// If a slot is currently selected, scroll to it. Otherwise scroll to top.
    /// </summary>
    private void AnchorScrollAfterRefresh()
    {
        var dataGrid = this.FindControl<DataGrid>("SlotDataGrid");
        // The empty check guards the Slots[0] fallback below.
        if (dataGrid == null || _viewModel == null || _viewModel.Slots.Count == 0) return;

        // Try to scroll to the currently selected item
        var anchor = _viewModel.SelectedSlot ?? _viewModel.Slots[0];
        dataGrid.ScrollIntoView(anchor, null);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Every drag is offered as Copy. Non-file data is filtered out in OnDrop.
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// async void because this is an event handler.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        if (_viewModel == null) return;

        if (e.Data.Contains(DataFormats.Files))
        {
            var files = e.Data.GetFiles();
            if (files == null) return;

            var paths = new List<string>();
            foreach (var file in files)
            {
                // Entries with no path are skipped. If none remain, the view model is not called.
                var path = file.Path?.LocalPath;
                if (path != null) paths.Add(path);
            }

            if (paths.Count > 0)
            {
                await _viewModel.HandleFilesDroppedAsync(paths.ToArray());
            }
        }
    }
}
