/*
 * Runs a connection test from the settings page and reports the outcome in place. The click
 * handler disables the test button and shows a testing message. It then awaits
 * LlmPostProcessService.TestConnectionAsync and writes the returned message in green on success or
 * red on failure. An exception is shown in red the same way.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using SoundFactory.ViewModels;
using SoundFactory.Services;
using System.Text.Json;

namespace SoundFactory.Views;

public partial class SettingsView : UserControl
{
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse("#4CAF50"));
    private static readonly IBrush RedBrush = new SolidColorBrush(Color.Parse("#F44336"));
    private static readonly IBrush YellowBrush = new SolidColorBrush(Color.Parse("#FFC107"));

    /// <summary>
    /// Because this handler is async void, exceptions cannot reach the caller, so the catch below
    /// must surface them in the status text.
    /// </summary>
    private async void TestLlmConnection_Click(object? sender, RoutedEventArgs e)
    {
        // Either control may be missing, so every use is null-guarded and the test still runs
        // without them.
        var statusText = this.FindControl<TextBlock>("LlmTestStatus");
        var testBtn = this.FindControl<Button>("LlmTestButton");

        if (testBtn != null)
            testBtn.IsEnabled = false;
        if (statusText != null)
            statusText.Text = "Testing...";

        try
        {
            // With CancellationToken.None, the test cannot be cancelled, so the button stays
            // disabled until the call returns or throws.
            var (success, message) = await LlmPostProcessService.TestConnectionAsync(CancellationToken.None);
            if (statusText != null)
            {
                statusText.Text = success ? "✓ " + message : "⚠ " + message;
                statusText.Foreground = success
                    ? new SolidColorBrush(Color.Parse("#22c55e"))
                    : new SolidColorBrush(Color.Parse("#ef4444"));
            }
        }
        catch (Exception ex)
        {
            if (statusText != null)
            {
                statusText.Text = "⚠ " + ex.Message;
                statusText.Foreground = new SolidColorBrush(Color.Parse("#ef4444"));
            }
        }
        finally
        {
            // Running in finally re-enables the button after success, failure or an exception
            // alike.
            if (testBtn != null)
                testBtn.IsEnabled = true;
        }
    }
}
