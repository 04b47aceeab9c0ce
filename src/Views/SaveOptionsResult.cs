/*
 * Mutable holder that pairs a chosen SaveOption with an output path, which is empty by default.
 */
namespace SoundFactory.Views;

public class SaveOptionsResult
{
    public SaveOption Option { get; set; }
    public string OutputPath { get; set; } = "";
}
