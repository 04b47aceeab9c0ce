/*
 * Shows a modal choice for saving a modified PCK container: overwrite the original file, choose a
 * new path through the platform save picker, or cancel. Each button handler builds a
 * SaveOptionsResult, stores it in Result and passes it to Close. This lets the caller read the
 * choice either from the awaited dialog value or from the property. Until a button closes the
 * window, Result holds a default-constructed result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.IO;

namespace SoundFactory.Views
{
    public partial class SaveOptionsDialog : Window
    {
        public SaveOptionsResult Result { get; private set; } = new SaveOptionsResult();
        private readonly string _originalPath;
        private readonly string _suggestedName;

        /// <summary>
        /// Leaves both paths empty and does not fill the text blocks.
        /// </summary>
        public SaveOptionsDialog()
        {
            InitializeComponent();
            _originalPath = "";
            _suggestedName = "";
        }

        public SaveOptionsDialog(string originalPath, string? suggestedName = null)
        {
            InitializeComponent();
            _originalPath = originalPath;
            // Without a suggested name, "/data/bank.pck" yields "bank_modified.pck" for the save
            // picker.
            _suggestedName = suggestedName ?? Path.GetFileNameWithoutExtension(originalPath) + "_modified.pck";
            
            // These names must match controls declared in the window's XAML.
            var fileNameText = this.FindControl<TextBlock>("FileNameText")!;
            var pathText = this.FindControl<TextBlock>("OverwritePathText")!;
            
            fileNameText.Text = Path.GetFileName(originalPath);
            pathText.Text = originalPath;
        }

        private void Overwrite_Click(object? sender, RoutedEventArgs e)
        {
            Result = new SaveOptionsResult 
            { 
                Option = SaveOption.Overwrite,
                OutputPath = _originalPath
            };
            Close(Result);
        }

        private async void SaveAs_Click(object? sender, RoutedEventArgs e)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
            {
                Title = "Save Modified PCK As",
                SuggestedFileName = _suggestedName,
                FileTypeChoices = new[]
                {
                    new Avalonia.Platform.Storage.FilePickerFileType("PCK Container")
                    {
                        Patterns = new[] { "*.pck" }
                    }
                }
            });

            // A null file means the picker was dismissed, so the dialog stays open and Result
            // keeps its previous value.
            if (file != null)
            {
                Result = new SaveOptionsResult 
                { 
                    Option = SaveOption.SaveAs,
                    OutputPath = file.Path.LocalPath
                };
                Close(Result);
            }
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            // OutputPath keeps its default value for a cancelled save.
            Result = new SaveOptionsResult { Option = SaveOption.Cancel };
            Close(Result);
        }
    }
}
