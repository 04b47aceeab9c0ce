/*
 * Shows a small dialog that asks how many slots to add, and closes with the chosen count as an int
 * or with null when cancelled. The current slot count is only displayed; it does not limit or
 * change the input.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SoundFactory.Views;

public class AddSlotsDialog : Window
{
    private NumericUpDown _slotCountInput;

    public AddSlotsDialog(int currentSlots)
    {
        // Initial suggestion shown in the spinner; the user can change it to anything from 1 to
        // 50,000.
        const int defaultSlots = 500;

        Title = "Add Slots";
        Width = 350;
        Height = 200;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Avalonia.Media.Brushes.Black;

        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16
        };

        // Current slots info
        panel.Children.Add(new TextBlock
        {
            Text = $"Current slots: {currentSlots}",
            Foreground = Avalonia.Media.Brushes.Gray
        });

        // Input for new slots
        var inputPanel = new StackPanel { Spacing = 4 };
        inputPanel.Children.Add(new TextBlock
        {
            Text = "Slots to Add:",
            Foreground = Avalonia.Media.Brushes.White
        });

        // FormatString N0 shows the value with group separators, for example 1,500. The step of
        // 100 applies only to the spinner arrows, so typed values need not be multiples of 100.
        _slotCountInput = new NumericUpDown
        {
            Value = defaultSlots,
            Minimum = 1,
            Maximum = 50000,
            Increment = 100,
            FormatString = "N0"
        };
        inputPanel.Children.Add(_slotCountInput);
        panel.Children.Add(inputPanel);

        // Buttons
        var buttonPanel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            Padding = new Thickness(16, 8)
        };
        cancelButton.Click += (_, _) => Close(null);

        var addButton = new Button
        {
            Content = "Add Slots",
            Padding = new Thickness(16, 8),
            Background = Avalonia.Media.Brushes.Green
        };
        // Value is a nullable decimal, so a cleared field becomes 0 and the cast truncates any
        // fraction, for example 250.7 becomes 250.
        addButton.Click += (_, _) => Close((int)(_slotCountInput.Value ?? 0));

        buttonPanel.Children.Add(cancelButton);
        buttonPanel.Children.Add(addButton);
        panel.Children.Add(buttonPanel);

        Content = panel;
    }
}
