/*
 * Backs the storage, preference, Whisper model and LLM provider sections of the settings panel.
 * Each handler finds its controls by name with FindControl and skips any that are absent, and
 * persists changes through AppSettingsService.Update. The storage buttons delete folders under
 * AppDataRoot or the disk index caches, then redraw the figures via RefreshStorageInfo.
 * RefreshWhisperModelList rebuilds the model combo and subscribes WhisperModelCombo_Changed at its
 * end, so every later caller in this file unsubscribes first to keep one subscription. The LLM
 * combo's items come from LlmPostProcessService.AvailableProviders in order, so a selected index
 * maps straight back into that array.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SoundFactory.Services;

namespace SoundFactory.Views;

public partial class SettingsView : UserControl
{
    // -- Storage helpers --

    static string FormatSize(long bytes)
    {
        // Zero bytes shows as a word rather than "0 B"; each later branch divides by the next
        // power of 1024, e.g. 1536 gives "1.5 KB" and 5242880 gives "5.0 MB", and negative values
        // fall into the plain-bytes branch.
        if (bytes == 0) return "Empty";
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1073741824) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    /// <summary>
    /// Writes to a named TextBlock and silently does nothing when the control does not exist.
    /// </summary>
    private void SetText(string controlName, string text)
    {
        var tb = this.FindControl<TextBlock>(controlName);
        if (tb != null) tb.Text = text;
    }

    /// <summary>
    /// Removes the whole folder rather than emptying it; failures are only logged, and the storage
    /// figures are refreshed either way so the display matches what is left on disk.
    /// </summary>
    private void ClearDirectory(string dirPath, string label)
    {
        try
        {
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, recursive: true);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Settings] Failed to clear {label}: {ex.Message}");
        }
        RefreshStorageInfo();
    }

    // -- Storage button handlers --

    private void OpenAppDataFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var root = AppDataRoot;
            // Creates the folder first so the shell always has something to open, even on a fresh
            // install.
            Directory.CreateDirectory(root);
            // UseShellExecute lets the operating system open the folder path in its file manager;
            // any failure is swallowed so the button never throws.
            Process.Start(new ProcessStartInfo
            {
                FileName = root,
                UseShellExecute = true
            });
        }
        catch { }
    }

    private void RefreshStorage_Click(object? sender, RoutedEventArgs e)
    {
        RefreshStorageInfo();
    }

    private void ClearPckBackups_Click(object? sender, RoutedEventArgs e)
    {
        ClearDirectory(Path.Combine(AppDataRoot, "pckbackups"), "PCK backups");
    }

    private void ClearCmmBackups_Click(object? sender, RoutedEventArgs e)
    {
        ClearDirectory(Path.Combine(AppDataRoot, "backups"), "CMM backups");
    }

    private void ClearMetadata_Click(object? sender, RoutedEventArgs e)
    {
        ClearDirectory(Path.Combine(AppDataRoot, "pckmeta"), "PCK metadata");
    }

    private void ClearCmmMeta_Click(object? sender, RoutedEventArgs e)
    {
        ClearDirectory(Path.Combine(AppDataRoot, "metadata"), "CMM metadata");
    }

    private void ClearLabels_Click(object? sender, RoutedEventArgs e)
    {
        ClearDirectory(Path.Combine(AppDataRoot, "labels"), "label overrides");
    }

    private void ClearTemp_Click(object? sender, RoutedEventArgs e)
    {
        // Two separate folders make up the temp area, so the storage figures are refreshed once
        // after each deletion.
        ClearDirectory(TempRoot, "temp files");
        ClearDirectory(Path.Combine(AppDataRoot, "WwiseConvert"), "Wwise convert cache");
    }

    private void ClearIndexCache_Click(object? sender, RoutedEventArgs e)
    {
        // Clears the index caches through GameCacheStore rather than deleting a folder, then
        // redraws the storage figures.
        GameCacheStore.InvalidateAllDiskCaches();
        RefreshStorageInfo();
    }

    // -- Preference handlers --

    private void AlwaysOverwrite_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        // IsChecked is a nullable bool, so the indeterminate state is saved as false.
        AppSettingsService.Update(s => s.AlwaysOverwrite = cb.IsChecked == true);
    }

    private void ControllerEnabled_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        AppSettingsService.Update(s => s.ControllerEnabled = cb.IsChecked == true);
    }

    private void TitantronEnabled_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        AppSettingsService.Update(s => s.TitantronEnabled = cb.IsChecked == true);
    }

    private void TitantronAutoCache_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        AppSettingsService.Update(s => s.TitantronAutoCache = cb.IsChecked == true);
    }

    private void BundleTitantrons_Click(object? sender, RoutedEventArgs e)
    {
        // The command and the bound status property both live on the main view model, so nothing
        // happens unless it is the DataContext.
        if (DataContext is not ViewModels.MainViewModel vm) return;
        // Bind the status text to the VM property before the command fires
        var statusTb = this.FindControl<TextBlock>("TitantronCacheStatusText");
        if (statusTb != null)
        {
            // The binding path resolves against that DataContext, so the text follows
            // TitantronCacheStatus while the command runs; clicking again replaces the previous
            // binding.
            statusTb.Bind(TextBlock.TextProperty,
                new Avalonia.Data.Binding("TitantronCacheStatus",
                    Avalonia.Data.BindingMode.Default));
        }
        vm.BundleTitantronsCommand.Execute(null);
    }

    private void ImportTitantronBundle_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.MainViewModel vm) return;
        // Same status binding as the bundle action, so import progress shows in the same text
        // block.
        var statusTb = this.FindControl<TextBlock>("TitantronCacheStatusText");
        if (statusTb != null)
        {
            statusTb.Bind(TextBlock.TextProperty,
                new Avalonia.Data.Binding("TitantronCacheStatus",
                    Avalonia.Data.BindingMode.Default));
        }
        vm.ImportTitantronBundleCommand.Execute(null);
    }

    private void ClearTitantronCache_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.MainViewModel vm) return;
        vm.ClearTitantronCacheCommand.Execute(null);
        // The confirmation is written straight to the text block after the command has been
        // started.
        var statusTb = this.FindControl<TextBlock>("TitantronCacheStatusText");
        if (statusTb != null)
            statusTb.Text = "Cache cleared";
    }

    private void IndexCacheEnabled_Changed(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox cb) return;
        // The value is copied to a local so the settings lambda and the cleanup check below use
        // the same reading.
        bool enabled = cb.IsChecked == true;
        AppSettingsService.Update(s => s.IndexCacheEnabled = enabled);
        // Turning the cache off also wipes the existing cache files; turning it on builds nothing
        // here.
        if (!enabled)
        {
            GameCacheStore.InvalidateAllDiskCaches();
            RefreshStorageInfo();
        }
    }

    // -- Whisper model management --

    private void RefreshWhisperModelList()
    {
        var combo = this.FindControl<ComboBox>("WhisperModelCombo");
        var statusText = this.FindControl<TextBlock>("WhisperModelStatus");
        var downloadBtn = this.FindControl<Button>("DownloadModelButton");
        // Without the combo there is nothing to rebuild, so the status text and download button
        // are left as they were.
        if (combo is null) return;

        // Items are cleared and refilled from a fresh scan each time, so removed or added files
        // show up after a refresh.
        combo.Items.Clear();
        var models = TranscribeService.GetAvailableModels();
        var currentPath = AppSettingsService.Current.WhisperModelPath;
        int selectedIndex = -1;

        foreach (var modelPath in models)
        {
            string name = TranscribeService.GetModelDisplayName(modelPath);
            var fi = new FileInfo(modelPath);
            // Size is shown in whole megabytes, e.g. a 487614201-byte file gives "465 MB".
            double sizeMb = fi.Length / 1024.0 / 1024.0;
            // Tag carries the full path, which WhisperModelCombo_Changed saves as the chosen
            // model.
            var item = new ComboBoxItem { Content = $"{name} ({sizeMb:F0} MB)", Tag = modelPath };
            combo.Items.Add(item);
            // Pre-select current model
            if (modelPath == currentPath)
                selectedIndex = combo.Items.Count - 1;
        }

        // The placeholder item is disabled and has no string Tag, so the change handler ignores
        // it.
        if (models.Count == 0)
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = "No models found — click Download or place ggml-*.bin in Data/Whisper/",
                IsEnabled = false
            });
            if (statusText != null) statusText.Text = "No models found";
            if (downloadBtn != null) downloadBtn.IsVisible = true;
        }
        else
        {
            // Select current model, or fallback to first
            if (selectedIndex >= 0)
                combo.SelectedIndex = selectedIndex;
            else
                combo.SelectedIndex = 0;

            if (statusText != null) statusText.Text = $"✓ {models.Count} model(s) available";

            // Show download button only if the default small model is missing
            if (downloadBtn != null)
            {
                // The filename check is case-insensitive, so the download button hides once any
                // casing of ggml-small.en.bin is in the list.
                bool hasBundledModel = models.Any(m =>
                    Path.GetFileName(m).Equals("ggml-small.en.bin", StringComparison.OrdinalIgnoreCase));
                downloadBtn.IsVisible = !hasBundledModel;
            }
        }

        // Subscribing adds a new subscription on every call; the callers below unsubscribe first,
        // and removing a handler that is not attached does nothing.
        combo.SelectionChanged += WhisperModelCombo_Changed;
    }

    private void WhisperModelCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Only items whose Tag is a string path count, which excludes the empty-list placeholder.
        if (sender is ComboBox combo && combo.SelectedItem is ComboBoxItem item && item.Tag is string path)
        {
            AppSettingsService.Update(s => s.WhisperModelPath = path);
            var statusText = this.FindControl<TextBlock>("WhisperModelStatus");
            if (statusText != null)
                statusText.Text = $"Selected: {TranscribeService.GetModelDisplayName(path)}";
        }
    }

    private void RefreshWhisperModels_Click(object? sender, RoutedEventArgs e)
    {
        // Detach handler to prevent double-fire, then re-scan
        var combo = this.FindControl<ComboBox>("WhisperModelCombo");
        // Unsubscribes so the rebuild's own subscription is the only one.
        if (combo != null) combo.SelectionChanged -= WhisperModelCombo_Changed;
        RefreshWhisperModelList();
    }

    private async void BrowseWhisperModel_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Select Whisper GGML Model",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType("GGML Model")
                {
                    Patterns = new[] { "*.bin" }
                }
            }
        });

        // A cancelled picker returns an empty list, and nothing changes.
        if (files.Count > 0)
        {
            // LocalPath turns the picker's file URI into a plain file-system path for the
            // settings.
            string path = files[0].Path.LocalPath;
            AppSettingsService.Update(s => s.WhisperModelPath = path);
            var combo = this.FindControl<ComboBox>("WhisperModelCombo");
            if (combo != null) combo.SelectionChanged -= WhisperModelCombo_Changed;
            // A file outside the scanned model folder gets no entry in the rebuilt list, yet the
            // setting keeps the picked path.
            RefreshWhisperModelList();
            // Written after the rebuild because RefreshWhisperModelList replaces the status line
            // with its model count.
            var statusText = this.FindControl<TextBlock>("WhisperModelStatus");
            if (statusText != null)
                statusText.Text = $"Selected: {Path.GetFileName(path)}";
        }
    }

    private async void DownloadWhisperModel_Click(object? sender, RoutedEventArgs e)
    {
        var statusText = this.FindControl<TextBlock>("WhisperModelStatus");
        var progressBar = this.FindControl<ProgressBar>("WhisperDownloadProgress");
        var downloadBtn = this.FindControl<Button>("DownloadModelButton");

        // Only the "small.en" entry is offered for download here.
        var targetModel = TranscribeService.DownloadableModels
            .FirstOrDefault(m => m.key == "small.en");
        if (string.IsNullOrEmpty(targetModel.url)) return;

        string destDir = TranscribeService.GetModelDirectory();
        string destPath = Path.Combine(destDir, targetModel.fileName);

        // An existing file is reused without a network call; this return comes before the try
        // block, so the button and progress bar are never touched.
        if (File.Exists(destPath))
        {
            if (statusText != null) statusText.Text = $"✓ {targetModel.fileName} already downloaded";
            AppSettingsService.Update(s => s.WhisperModelPath = destPath);
            RefreshWhisperModelList();
            return;
        }

        try
        {
            if (downloadBtn != null) downloadBtn.IsEnabled = false;
            if (progressBar != null) { progressBar.IsVisible = true; progressBar.Value = 0; }
            if (statusText != null) statusText.Text = "Connecting to HuggingFace...";

            // Each report updates the bar and the message, and Post queues those control changes
            // on the UI thread.
            var progress = new Progress<(int Percent, string Message)>(report =>
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (progressBar != null) progressBar.Value = report.Percent;
                    if (statusText != null) statusText.Text = report.Message;
                });
            });

            // The saved path is the one the service returns, not the locally built destPath.
            string modelPath = await TranscribeService.DownloadModelAsync(
                targetModel.url, targetModel.fileName, progress);

            AppSettingsService.Update(s => s.WhisperModelPath = modelPath);
            if (statusText != null) statusText.Text = $"✓ Downloaded {targetModel.fileName}";
            {
                var combo = this.FindControl<ComboBox>("WhisperModelCombo");
                // Unsubscribes before the rebuild for the same single-subscription reason as the
                // refresh button.
                if (combo != null) combo.SelectionChanged -= WhisperModelCombo_Changed;
            }
            RefreshWhisperModelList();
        }
        catch (Exception ex)
        {
            // Any download error ends up here; the message is shown and the selected model is left
            // unchanged.
            if (statusText != null) statusText.Text = $"⚠ Download failed: {ex.Message}";
        }
        finally
        {
            // Runs after success or failure, so the button is usable again and the progress bar
            // hides either way.
            if (downloadBtn != null) downloadBtn.IsEnabled = true;
            if (progressBar != null) progressBar.IsVisible = false;
        }
    }

    // -- Index cache info helpers --

    private static (long size, int count) GetIndexCacheInfo()
    {
        long totalBytes = 0;
        int count = 0;
        // Cache files are looked up relative to the executable, not in AppDataRoot.
        string bundledRoot = AppContext.BaseDirectory;
        // Two candidate roots are checked: Data/Games beside the executable and one folder above
        // it, and either may be missing.
        string[] gamesDirs =
        {
            Path.Combine(bundledRoot, "Data", "Games"),
            Path.Combine(bundledRoot, "..", "Data", "Games"),
        };

        foreach (var gamesDir in gamesDirs)
        {
            if (!Directory.Exists(gamesDir)) continue;
            foreach (var gameDir in Directory.GetDirectories(gamesDir))
            {
                // Only a file named index.cache.gz directly inside each game folder is counted.
                var cachePath = Path.Combine(gameDir, "index.cache.gz");
                if (File.Exists(cachePath))
                {
                    // A file that cannot be read is skipped, so it adds neither size nor count.
                    try { totalBytes += new FileInfo(cachePath).Length; count++; } catch { }
                }
            }
        }

        return (totalBytes, count);
    }

    // -- LLM settings --

    private void InitializeLlmSettings()
    {
        var combo = this.FindControl<ComboBox>("LlmProviderCombo");
        if (combo == null) return;

        // Names are listed in the same order as AvailableProviders, which is what lets a combo
        // index be used as an array index elsewhere.
        var items = LlmPostProcessService.AvailableProviders.Select(p => p.Name).ToList();
        combo.ItemsSource = items;

        var settings = AppSettingsService.Current;
        // A missing provider setting is treated as "none"; an id not in the array gives -1, which
        // Math.Max turns into the first entry.
        int selectedIdx = Array.FindIndex(LlmPostProcessService.AvailableProviders,
            p => p.Id == (settings.LlmProvider ?? "none"));
        combo.SelectedIndex = Math.Max(0, selectedIdx);

        var apiKeyText = this.FindControl<TextBox>("LlmApiKeyText");
        // Fields are filled only when a value is saved, so an empty box keeps showing its
        // watermark.
        if (apiKeyText != null && !string.IsNullOrEmpty(settings.LlmApiKey))
            apiKeyText.Text = settings.LlmApiKey;

        var modelText = this.FindControl<TextBox>("LlmModelText");
        if (modelText != null && !string.IsNullOrEmpty(settings.LlmModel))
            modelText.Text = settings.LlmModel;

        var endpointText = this.FindControl<TextBox>("LlmEndpointText");
        if (endpointText != null && !string.IsNullOrEmpty(settings.LlmEndpoint))
            endpointText.Text = settings.LlmEndpoint;

        UpdateLlmPanelVisibility();
    }

    private void LlmProvider_Changed(object? sender, SelectionChangedEventArgs e)
    {
        var combo = this.FindControl<ComboBox>("LlmProviderCombo");
        // A missing combo or an empty selection gives -1, and nothing is saved.
        int idx = combo?.SelectedIndex ?? -1;
        if (idx < 0) return;

        var provider = LlmPostProcessService.AvailableProviders[idx];
        // The provider id, not its display name, is what gets saved.
        AppSettingsService.Update(s => s.LlmProvider = provider.Id);

        // Update model watermark to show default for the selected provider
        if (!string.IsNullOrEmpty(provider.DefaultModel))
        {
            var modelText = this.FindControl<TextBox>("LlmModelText");
            if (modelText != null) modelText.Watermark = provider.DefaultModel;
        }

        UpdateLlmPanelVisibility();
    }

    private void UpdateLlmPanelVisibility()
    {
        var combo = this.FindControl<ComboBox>("LlmProviderCombo");
        int idx = combo?.SelectedIndex ?? -1;
        if (idx < 0) return;

        var provider = LlmPostProcessService.AvailableProviders[idx];
        bool isNone = provider.Id == "none";
        bool isOllama = provider.Id == "ollama";
        // Both "none" and "ollama" hide the key field; for example selecting "ollama" shows the
        // model, endpoint and test controls but no API key panel.
        bool needsKey = !isNone && !isOllama;

        var apiKeyPanel = this.FindControl<StackPanel>("LlmApiKeyPanel");
        var modelPanel = this.FindControl<StackPanel>("LlmModelPanel");
        var endpointPanel = this.FindControl<StackPanel>("LlmEndpointPanel");
        var hint = this.FindControl<TextBlock>("LlmProviderHint");
        var testBtn = this.FindControl<Button>("LlmTestButton");

        if (apiKeyPanel != null) apiKeyPanel.IsVisible = needsKey;
        if (modelPanel != null) modelPanel.IsVisible = !isNone;
        // Every provider's address comes from the endpoint setting (none is built in).
        if (endpointPanel != null) endpointPanel.IsVisible = !isNone;
        if (testBtn != null) testBtn.IsVisible = !isNone;
        if (hint != null) hint.Text = provider.Hint;

        // Set model watermark to provider default
        var modelText = this.FindControl<TextBox>("LlmModelText");
        // The watermark changes only when the provider supplies a default model; otherwise the
        // previous one stays.
        if (modelText != null && !string.IsNullOrEmpty(provider.DefaultModel))
            modelText.Watermark = provider.DefaultModel;
    }

    private void LlmApiKey_Changed(object? sender, RoutedEventArgs e)
    {
        var keyText = this.FindControl<TextBox>("LlmApiKeyText");
        if (keyText != null)
            AppSettingsService.Update(s => s.LlmApiKey = keyText.Text?.Trim());
    }

    private void LlmModel_Changed(object? sender, RoutedEventArgs e)
    {
        var modelText = this.FindControl<TextBox>("LlmModelText");
        if (modelText != null)
            AppSettingsService.Update(s => s.LlmModel = modelText.Text?.Trim());
    }

    private void LlmEndpoint_Changed(object? sender, RoutedEventArgs e)
    {
        var endpointText = this.FindControl<TextBox>("LlmEndpointText");
        if (endpointText != null)
            AppSettingsService.Update(s => s.LlmEndpoint = endpointText.Text?.Trim());
    }

    private void ToggleLlmKeyVisibility_Click(object? sender, RoutedEventArgs e)
    {
        var keyText = this.FindControl<TextBox>("LlmApiKeyText");
        if (keyText != null)
            keyText.RevealPassword = !keyText.RevealPassword;
    }
}
