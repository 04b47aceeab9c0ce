/*
 * Builds the dialog's user control by loading its XAML layout during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SoundFactory.Views;

/// <summary>
/// "Bulk Replace" dialog.
/// </summary>
public partial class BulkReplaceView : UserControl
{
    public BulkReplaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired XAML markup into this instance at runtime.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
