/*
 * Captures a file's path, bare name and size in kilobytes once, when it is constructed.
 */
using System.IO;

namespace SoundFactory.Views;


public class ConvertFileItem
{
    public string SourcePath { get; }
    public string FileName { get; }
    public double FileSizeKb { get; }

    public ConvertFileItem(string path)
    {
        SourcePath = path;
        FileName = Path.GetFileName(path);
        // Reads the length from disk right away, so a missing file throws here; 2048 bytes gives
        // 2.0.
        FileSizeKb = new FileInfo(path).Length / 1024.0;
    }
}
