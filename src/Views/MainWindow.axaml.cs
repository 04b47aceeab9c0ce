using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SoundFactory.Models;
using SoundFactory.Services;
using SoundFactory.ViewModels;
using SoundFactory.Views.Controls;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace SoundFactory.Views
{
    /// <summary>
    /// Main application window. Thin code-behind for drag-drop, window events, navigation wiring,
    /// and gamepad controller input.
    /// </summary>
    public partial class MainWindow : Window
    {
        private GamepadService? _gamepad;
        private RadialMenuControl? _radialMenu;
        private VirtualCursorControl? _virtualCursor;

        /// <summary>Right-stick vertical movement, when no radial is open and RB isn't held,
        /// scrolls the Sounds list. Accumulates fractional stick speed into whole-wheel-click
        /// steps so a slow nudge still scrolls instead of being swallowed by the deadzone.</summary>
        private double _rightStickScrollAccum;

        /// <summary>True once RB has modified a stick during the current hold (right-stick
        /// volume adjust), so the release doesn't also fire the RB=Play-Next action.</summary>
        private bool _rbUsedAsModifier;

        /// <summary>Tracks whether CMM view has been initialized for the current game.</summary>
        private bool _cmmInitialized;

        /// <summary>Tracks whether converter view drag-and-drop has been initialized.</summary>
        private bool _converterInitialized;

        /// <summary>Tracks whether the editor has been initialized (View creation is lazy).</summary>
        private bool _editorInitialized;

        /// <summary>False while the window is deactivated; gamepad input is ignored then.</summary>
        private bool _isWindowActive = true;

        public MainWindow()
        {
            InitializeComponent();

            // Handling both Direct and Bubble lets drops on child controls, such as grid rows,
            // reach this handler.
            AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Start gamepad support once the window is loaded
            Opened += OnWindowOpened;

            // Pause gamepad input while the window is not active.
            Activated += (_, _) => _isWindowActive = true;
            Deactivated += (_, _) => _isWindowActive = false;

            // Handle DataContext change and navigation state changes
            DataContextChanged += OnDataContextSet;

            // Wire up Enter key on the inline rename textbox
            Loaded += (_, _) =>
            {
                var inlineRenameBox = this.FindControl<TextBox>("LabelNewNameTextBox");
                if (inlineRenameBox != null)
                {
                    inlineRenameBox.GotFocus += (s, _) =>
                    {
                        // An empty box is left alone. A box with text is fully selected so typing
                        // replaces the old name.
                        if (s is TextBox tb && !string.IsNullOrEmpty(tb.Text))
                            tb.SelectAll();
                    };
                    inlineRenameBox.KeyDown += (s, e) =>
                    {
                        if (e.Key == Key.Enter && DataContext is MainViewModel vm)
                        {
                            vm.SaveLabelCommand.Execute(null);
                            e.Handled = true;
                        }
                    };
                }
            };
        }

        private void OnDataContextSet(object? sender, EventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // Watch navigation state changes to initialize/cleanup views lazily
                vm.PropertyChanged += (s, args) =>
                {
                    // The property name is matched as a literal. It must stay in step with the
                    // view-model's property name.
                    if (args.PropertyName == "ActiveView")
                    {
                        OnActiveViewChanged(vm.ActiveView);
                    }
                };
            }
        }

        /// <summary>
        /// Lazily initialize view controls when navigating to a view.
        /// </summary>
        private void OnActiveViewChanged(string view)
        {
            try
            {
                // Cleanup editor when navigating away
                if (view != "editor" && _editorInitialized)
                {
                    try
                    {
                        var editorView = this.FindControl<AudioEditorView>("EditorView");
                        editorView?.Cleanup();
                    }
                    catch { }
                }

                switch (view)
                {
                    case "cmm":
                        // CMM view is initialized the first time it is shown
                        if (!_cmmInitialized)
                        {
                            // The flag is set before the lookup. If the control or view-model is
                            // missing at that moment, initialization is not retried on later
                            // visits.
                            _cmmInitialized = true;
                            var cmmView = this.FindControl<CustomMusicView>("CmmView");
                            if (cmmView != null && DataContext is MainViewModel vm)
                            {
                                cmmView.Initialize(vm.SharedMusicList, vm.SharedFileIdToIndex,
                                    vm.SharedMusicPckPath, vm.SharedGameName);
                            }
                        }
                        break;

                    case "converter":
                        // Wire up the converter view callbacks once.
                        if (!_converterInitialized)
                        {
                            // As with cmm, the callbacks are wired at most once, even if the
                            // lookup fails.
                            _converterInitialized = true;
                            var converterView = this.FindControl<AudioConverterView>("ConverterView");
                            if (converterView != null && DataContext is MainViewModel vm)
                            {
                                converterView.OnNavigateBack = () => vm.NavigateBackCommand.Execute(null);
                                converterView.OnOpenEditorRequested = (filePath) =>
                                {
                                    vm.EditorFilePath = filePath;
                                    vm.ActiveView = "editor";
                                };

                                // Sound Adjustment flow: Save & Replace hands over the new WEM.
                                converterView.OnConversionComplete = async (wemPath) =>
                                {
                                    try
                                    {
                                        // Without a pending package path, a completed conversion
                                        // is ignored here.
                                        if (!string.IsNullOrEmpty(vm.PendingAdjustPckPath))
                                        {
                                            await vm.CompleteAdjustmentAsync(wemPath);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        vm.StatusText = $"Adjustment error: {ex.Message}";
                                    }
                                };
                            }
                        }

                        // A pending Sound Adjustment loads its WAV into the converter now.
                        if (DataContext is MainViewModel vmRef
                            && !string.IsNullOrEmpty(vmRef.PendingAdjustWavPath))
                        {
                            var converterView = this.FindControl<AudioConverterView>("ConverterView");
                            converterView?.LoadFileForAdjust(
                                vmRef.PendingAdjustWavPath,
                                vmRef.PendingAdjustSoundName ?? "Sound",
                                vmRef.PendingAdjustCodec);
                        }
                        break;

                    case "editor":
                        // The editor must be initialized before a file is loaded into it, so its
                        // callbacks and setup exist first.
                        InitializeEditor();
                        if (DataContext is MainViewModel vmEditor &&
                            !string.IsNullOrEmpty(vmEditor.EditorFilePath))
                        {
                            var editorView = this.FindControl<AudioEditorView>("EditorView");
                            editorView?.LoadFileAsync(vmEditor.EditorFilePath);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                if (DataContext is MainViewModel vm)
                {
                    vm.StatusText = $"Navigation error: {ex.Message}";
                }
            }
        }

        /// <summary>
        /// Initializes the editor view once, on the first navigation to it.
        /// </summary>
        private void InitializeEditor()
        {
            if (_editorInitialized) return;
            // The flag is set before the lookup, so a missing view or view-model on the first
            // visit is never retried.
            _editorInitialized = true;

            var editorView = this.FindControl<AudioEditorView>("EditorView");
            if (editorView == null || DataContext is not MainViewModel vm) return;

            editorView.Initialize();

            editorView.OnApplied = () =>
            {
                // Without a result path, nothing is handed over, but the view still returns to the
                // converter.
                if (!string.IsNullOrEmpty(editorView.ResultWavPath))
                {
                    var converterView = this.FindControl<AudioConverterView>("ConverterView");
                    converterView?.ReplaceFileWithEdited(editorView.ResultWavPath);
                }
                // Setting ActiveView runs OnActiveViewChanged again, which cleans up the editor
                // and enters the converter case.
                vm.ActiveView = "converter";
            };
        }

        /// <summary>Loads the XAML and wires the sound grid, the radial menu and the virtual cursor.</summary>
        private void InitializeComponent()
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

            var soundGrid = this.FindControl<DataGrid>("SoundGrid");
            if (soundGrid != null)
                soundGrid.DoubleTapped += OnSoundDoubleClick;

            DataContextChanged += OnMainWindowDataContextChanged;
            Unloaded += OnMainWindowUnloaded;

            _radialMenu = this.FindControl<RadialMenuControl>("RadialMenu");
            if (_radialMenu != null)
            {
                _radialMenu.SetItems(BuildRadialMenuItems(null));
                _radialMenu.ItemSelected += OnRadialItemSelected;
                _radialMenu.Closed += OnRadialMenuClosed;
                _radialMenu.IsVisible = false;
            }

            _virtualCursor = this.FindControl<VirtualCursorControl>("VirtualCursor");
        }

        /// <summary>
        /// Subscribes to the view-model's list-anchor signal on DataContext change, and
        /// unsubscribes on Unloaded.
        /// </summary>
        private MainViewModel? _wiredVm;
        private void OnMainWindowDataContextChanged(object? sender, EventArgs e)
        {
            // The previous view-model is unsubscribed before the new one is subscribed. Otherwise
            // a replaced view-model would keep calling into this window and anchor it twice.
            if (_wiredVm != null)
                _wiredVm.SoundListAnchorRequested -= AnchorSoundGridToSelection;
            _wiredVm = DataContext as MainViewModel;
            if (_wiredVm != null)
                _wiredVm.SoundListAnchorRequested += AnchorSoundGridToSelection;
        }

        private void OnMainWindowUnloaded(object? sender, RoutedEventArgs e)
        {
            if (_wiredVm != null)
            {
                _wiredVm.SoundListAnchorRequested -= AnchorSoundGridToSelection;
                _wiredVm = null;
            }
        }

        /// <summary>
        /// Anchors the Sounds DataGrid onto the current SelectedSound by scrolling it into view.
        /// </summary>
        private void AnchorSoundGridToSelection()
        {
            if (DataContext is not MainViewModel vm) return;
            var grid = this.FindControl<DataGrid>("SoundGrid");
            if (grid == null) return;

            // Snapshot the anchor: selection can change between the request and the post.
            SoundEntry? anchor = vm.SelectedSound;
            // The anchor must still be in Sounds. A selection that is no longer in the list is not
            // scrolled to.
            if (anchor == null || !vm.Sounds.Contains(anchor)) return;

            // Background priority lets pending layout run first, so the grid has its rows before
            // scrolling. The lambda uses the snapshot, not the selection at run time.
            Dispatcher.UIThread.Post(() => grid.ScrollIntoView(anchor, null),
                DispatcherPriority.Background);
        }

        // ==================== Gamepad Support ====================

        private void OnWindowOpened(object? sender, EventArgs e)
        {
            try
            {
                // The setting is read when the window opens. With the controller disabled, no
                // gamepad service is created and every gamepad handler stays idle.
                if (!AppSettingsService.Current.ControllerEnabled) return;
                _gamepad = new GamepadService();
                _gamepad.ConnectionChanged += OnGamepadConnectionChanged;
                _gamepad.ButtonPressed += OnGamepadButtonPressed;
                _gamepad.ButtonReleased += OnGamepadButtonReleased;
                _gamepad.NavigationRepeat += OnGamepadNavigationRepeat;
                _gamepad.LeftStickMoved += OnGamepadLeftStickMoved;
                _gamepad.RightStickMoved += OnGamepadRightStickMoved;
                _gamepad.TriggersChanged += OnGamepadTriggersChanged;
                // Start is called after all handlers are attached, so no early event goes
                // unhandled.
                _gamepad.Start();
            }
            catch (Exception)
            {
                // Controller is optional — a failed init must never break the app.
            }
        }

        private void OnGamepadConnectionChanged(bool connected)
        {
            // Marshal to the UI thread.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                    // Update status
                    if (DataContext is MainViewModel vm)
                    {
                        vm.IsGamepadConnected = connected;
                        vm.IsPlayStationController = _gamepad?.IsPlayStation ?? false;
                        // These fallbacks cover a service that was never created.
                        var controllerName = _gamepad?.ControllerName ?? "Controller";
                        var backend = _gamepad?.ActiveBackendName ?? "";
                        vm.StatusText = connected
                            ? $"🎮 {controllerName} connected ({backend}) — L3 to toggle cursor, D-pad for sounds"
                            : "🎮 Controller disconnected";

                        // Hide cursor when controller disconnects
                        if (!connected)
                        {
                            // Disconnecting hides the cursor so it does not stay on screen with
                            // nothing to drive it.
                            _virtualCursor?.Hide();
                        }
                    }
            });
        }

        private void OnGamepadButtonPressed(GamepadButton button)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                    // The active check runs inside the posted callback, so it reflects the window
                    // state when the input is handled.
                    if (!_isWindowActive)
                        return;
                    if (DataContext is not MainViewModel vm) return;

                    // Handle radial menu navigation when open
                    if (_radialMenu != null && _radialMenu.IsOpen)
                    {
                        switch (button)
                        {
                            case GamepadButton.A:
                                _radialMenu.ConfirmSelection();
                                return;
                            case GamepadButton.B:
                            case GamepadButton.Back:
                                _radialMenu.Cancel();
                                return;
                            case GamepadButton.DPadUp:
                            case GamepadButton.DPadDown:
                            case GamepadButton.DPadLeft:
                            case GamepadButton.DPadRight:
                                NavigateRadialWithDpad(button);
                                return;
                        }
                        // While the radial menu is open, every other button is swallowed. Back
                        // closes it here and opens it below.
                        return;
                    }

                    switch (button)
                    {
                        case GamepadButton.DPadUp:
                        case GamepadButton.DPadDown:
                        case GamepadButton.DPadLeft:
                        case GamepadButton.DPadRight:
                            vm.NavigateSelection(button);
                            break;

                        case GamepadButton.A:
                            // Left-stick cursor active → the touchpad's left button: click what the cursor is over.
                            if (_virtualCursor?.IsCursorActive == true)
                            {
                                _virtualCursor.Click();
                                break;
                            }
                            if (vm.SelectedSound != null)
                                vm.PlaySelectedCommand.Execute(null);
                            break;

                        case GamepadButton.TouchpadClick:
                            // Left mouse button, wherever the cursor is.
                            _virtualCursor?.Click();
                            break;

                        case GamepadButton.B:
                            // Stop Sound
                            vm.StopCommand.Execute(null);
                            break;

                        case GamepadButton.X:
                            // Replace
                            if (vm.SelectedSound != null)
                                vm.ReplaceSelectedCommand.Execute(null);
                            break;

                        case GamepadButton.Y:
                            // Export
                            if (vm.SelectedSound != null)
                                vm.ExportSelectedCommand.Execute(null);
                            break;

                        case GamepadButton.LeftShoulder:
                            // Play Previous
                            vm.PlayPreviousCommand.Execute(null);
                            break;

                        case GamepadButton.RightShoulder:
                            // Play Next fires on release, so holding RB can modify a stick instead.
                            break;

                        case GamepadButton.Back:
                            // Radial Menu
                            OpenRadialMenu(vm);
                            break;

                        case GamepadButton.Start:
                            // Open PCK
                            vm.OpenFileCommand.Execute(null);
                            break;

                        case GamepadButton.LeftThumb:
                            // Toggle virtual cursor
                            if (_virtualCursor != null)
                            {
                                if (_virtualCursor.IsCursorEnabled)
                                    _virtualCursor.Hide();
                                else
                                    _virtualCursor.Show();
                            }
                            break;

                        case GamepadButton.RightThumb:
                            // Cycle list view mode
                            if (vm.IsListView)
                                vm.SetTileViewCommand.Execute(null);
                            else
                                vm.SetListViewCommand.Execute(null);
                            break;
                    }
            });
        }

        /// <summary>
        /// RB released: the Play-Next fallback only fires if RB wasn't being used to
        /// modify a stick this hold (prevents hold-to-adjust-volume also skipping tracks).
        /// </summary>
        private void OnGamepadButtonReleased(GamepadButton button)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_isWindowActive) return;
                if (button != GamepadButton.RightShoulder) return;
                if (!_rbUsedAsModifier && DataContext is MainViewModel vm)
                    vm.PlayNextCommand.Execute(null);
                // This is cleared on every processed RB release, so the next hold starts as a
                // plain Play-Next press.
                _rbUsedAsModifier = false;
            });
        }

        /// <summary>D-pad steps the radial highlight around the eight menu items,
        /// wrapping at either end.</summary>
        private void NavigateRadialWithDpad(GamepadButton direction)
        {
            if (_radialMenu == null) return;
            // Eight matches the number of items BuildRadialMenuItems returns. If an item is added
            // or removed, this count must change with it, or the D-pad will skip items or land on
            // missing ones.
            int count = 8;
            int idx = _radialMenu.HighlightedIndex;
            _radialMenu.HighlightedIndex = direction switch
            {
                GamepadButton.DPadDown or GamepadButton.DPadRight => idx < 0 ? 0 : (idx + 1) % count,
                GamepadButton.DPadUp or GamepadButton.DPadLeft => idx < 0 ? count - 1 : (idx - 1 + count) % count,
                _ => idx
            };
        }

        /// <summary>
        /// Handle navigation button repeat (when held down)
        /// </summary>
        private void OnGamepadNavigationRepeat(GamepadButton button)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                    if (!_isWindowActive)
                        return;

                    // Handle D-pad navigation through radial menu if it's open
                    if (_radialMenu?.IsOpen == true)
                    {
                        NavigateRadialWithDpad(button);
                        return;
                    }

                    if (DataContext is MainViewModel vm)
                    {
                        vm.NavigateSelection(button);
                    }
            });
        }

        private void OnGamepadLeftStickMoved(double x, double y)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_isWindowActive)
                    return;

                // If radial menu is open, navigate through it
                if (_radialMenu != null && _radialMenu.IsOpen)
                {
                    var magnitude = Math.Sqrt(x*x + y*y);
                    // Below 0.3 of full deflection the highlight is left as it was. This keeps a
                    // stick drifting back to centre from snapping the highlight to another item.
                    if (magnitude > 0.3)
                    {
                        // Atan2 takes (x, y) rather than (y, x), so the angle is measured from the
                        // stick's positive y axis toward positive x. Adding 360 and taking the
                        // remainder maps the result into [0, 360). For example, x=1, y=0 gives 90,
                        // and x=-1, y=0 gives -90, which becomes 270.
                        var angle = (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360;
                        _radialMenu.SetHighlightFromAngle(angle);
                    }
                    return;
                }

                // With the cursor disabled, left-stick movement outside the radial menu has no
                // effect.
                if (_virtualCursor != null && _virtualCursor.IsCursorEnabled)
                {
                    _virtualCursor.SetStickInput(x, y);
                }
            });
        }

        /// <summary>Right stick: with the radial open it moves the highlight; with RB held
        /// its vertical axis adjusts the volume; otherwise its vertical axis scrolls through
        /// the virtual cursor's mouse wheel.</summary>
        private void OnGamepadRightStickMoved(double x, double y)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_isWindowActive)
                    return;
                if (DataContext is not MainViewModel vm) return;

                // Radial menu open: the right stick moves the highlight too.
                if (_radialMenu != null && _radialMenu.IsOpen && _gamepad != null)
                {
                    // This uses the service's angle instead of x and y. Unlike the left stick, no
                    // deflection threshold applies here.
                    _radialMenu.SetHighlightFromAngle(_gamepad.RightStickAngle);
                    return;
                }

                if (_gamepad?.IsRightShoulderHeld == true)
                {
                    // Hold RB + right-stick vertical → adjust volume.
                    if (Math.Abs(y) > 0.2)
                    {
                        // Each event moves volume by up to 0.02 at full deflection, clamped to
                        // 0..1. For example, 0.99 plus 0.02 gives 1.0.
                        vm.Volume = Math.Clamp(vm.Volume + y * 0.02, 0.0, 1.0);
                        // This is set only when the volume actually changed. Holding RB without
                        // moving the stick past 0.2 still lets the release play the next sound.
                        _rbUsedAsModifier = true;
                    }
                    return;
                }

                if (Math.Abs(y) > 0.2)
                {
                    // At y=0.5 each event adds 0.2, so one wheel step fires every fifth event. At
                    // full deflection one step fires about every third event.
                    _rightStickScrollAccum += y * 0.4;
                    if (Math.Abs(_rightStickScrollAccum) >= 1.0)
                    {
                        // Whole click steps out, fractional remainder carries to the next tick.
                        int steps = (int)_rightStickScrollAccum;
                        _rightStickScrollAccum -= steps;
                        _virtualCursor?.SendScroll(steps);
                    }
                }
                else
                {
                    // Inside the deadzone the remainder is dropped. A leftover fraction from one
                    // push must not shorten the next push in either direction.
                    _rightStickScrollAccum = 0;
                }
            });
        }

        /// <summary>Triggers seek playback: the right trigger forward, the left backward,
        /// by the difference in how far they are pulled. Ignored while the radial menu is open.</summary>
        private void OnGamepadTriggersChanged(double left, double right)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_isWindowActive)
                    return;
                if (DataContext is not MainViewModel vm) return;
                var radialOpen = _radialMenu != null && _radialMenu.IsOpen;

                // Triggers do nothing while the radial menu is open, so seeking cannot happen
                // while choosing an item.
                if (radialOpen) return;

                // Each trigger's depth drives the seek, forward (+) or backward (-).
                if (left > 0.4 || right > 0.4)
                {
                    // With the right trigger fully pulled and the left released, each event adds 2
                    // percent. With both fully pulled, the seek is 0. For example, right=0.6 and
                    // left=0.1 gives +1.0.
                    double seekPercent = (right - left) * 2.0;
                    // This is clamped to 0..100. For example, 99.5 plus 2 seeks to 100.
                    double newPercent = Math.Clamp(vm.ProgressPercent + seekPercent, 0.0, 100.0);
                    vm.SeekCommand.Execute(newPercent);
                }
            });
        }

        /// <summary>
        /// Populate and open the radial menu for the current selection.
        /// </summary>
        private void OpenRadialMenu(MainViewModel vm)
        {
            if (_radialMenu == null) return;

            // Items are rebuilt on every open, so each item's enabled flag reflects the selection
            // at that moment.
            _radialMenu.SetItems(BuildRadialMenuItems(vm));
            _radialMenu.IsOpen = true;
            vm.IsRadialMenuOpen = true;
        }

        /// <summary>
        /// Handle radial menu closing
        /// </summary>
        private void OnRadialMenuClosed()
        {
            if (DataContext is MainViewModel vm)
            {
                vm.IsRadialMenuOpen = false;
            }
        }

        /// <summary>
        /// Build radial menu items based on context
        /// </summary>
        private List<RadialMenuItem> BuildRadialMenuItems(MainViewModel? vm = null)
        {
            // With a null view-model, every flag is false. Only View stays enabled, which is what
            // the initial build in InitializeComponent produces.
            var hasSelectedSound = vm?.SelectedSound != null;
            var isPck = vm?.IsPckFile == true;
            var hasAudio = vm?.HasAudioLoaded == true;
            var hasGame = vm?.SelectedGame != null;

            return new List<RadialMenuItem>
            {
                new("▶️", "Play", "play", hasSelectedSound),
                new("⏹️", "Stop", "stop", hasAudio),
                new("🔄", "Replace", "replace", hasSelectedSound && isPck),
                new("💾", "Export", "export", hasSelectedSound),
                new("📦", "Extract", "extract", hasSelectedSound && isPck),
                new("📋", "Copy ID", "copyid", hasSelectedSound),
                new("☰", "View", "view_toggle", true),
                new("🔎", "Index All", "index_all", hasGame),
            };
        }


        /// <summary>
        /// Handle radial menu item selection
        /// </summary>
        private async void OnRadialItemSelected(RadialMenuItem item)
        {
            if (DataContext is not MainViewModel vm) return;

            // Close the menu first.
            vm.IsRadialMenuOpen = false;

            // Execute action AFTER the menu is closed
            await vm.ExecuteRadialActionAsync(item.ActionId);
        }

        private void OnDragOver(object? sender, DragEventArgs e)
        {
            e.DragEffects = e.Data.Contains(DataFormats.Files)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        private async void OnDrop(object? sender, DragEventArgs e)
        {
            if (!e.Data.Contains(DataFormats.Files))
                return;

            var files = e.Data.GetFiles();
            if (files == null)
                return;

            // Only the first dropped file is used, and any others are ignored.
            var file = files.FirstOrDefault();

            if (file is not null
                && DataContext is MainViewModel vm)
            {
                var path = file.Path.LocalPath;
                if (string.IsNullOrEmpty(path))
                    return;

                // The extension is lowercased before lookup, so differently cased extensions match
                // the same entries.
                var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();

                // Check if it's a package file
                if (PckExtensions.Contains(ext))
                {
                    await vm.LoadFileCommand.ExecuteAsync(path);
                }
                // Check if it's an audio file AND a PCK is currently open
                else if (AudioExtensions.Contains(ext) && vm.IsPckFile && vm.Sounds.Count > 0)
                {
                    // Check if dropped ON a specific sound row
                    SoundEntry? targetSound = ResolveDragDropTarget(e.Source as Control);

                    // Fallback to selected sound if not dropped directly on a row
                    if (targetSound == null)
                        targetSound = vm.SelectedSound;

                    if (targetSound != null)
                    {
                        // Check if user has opted to always overwrite without confirmation
                        var settings = AppSettingsService.Current;
                        // AlwaysOverwrite skips the confirmation dialog entirely.
                        if (settings.AlwaysOverwrite)
                        {
                            await vm.HandleAudioDropAsync(path, targetSound);
                            return;
                        }

                        // Show confirmation dialog
                        var confirmed = await ShowAudioDropDialog(path, targetSound);
                        if (confirmed)
                        {
                            await vm.HandleAudioDropAsync(path, targetSound);
                        }
                    }
                    else
                    {
                        // No sound selected and not dropped on a row - show picker
                        var selectedSound = await ShowSoundPickerDialog(vm);
                        if (selectedSound != null)
                        {
                            await vm.HandleAudioDropAsync(path, selectedSound);
                        }
                    }
                }
                else
                {
                    // Assume it's an audio file - try to load it
                    await vm.LoadFileCommand.ExecuteAsync(path);
                }
            }
        }
    }
}
