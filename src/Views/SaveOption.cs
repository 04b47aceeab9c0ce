namespace SoundFactory.Views;

/// <summary>
/// Save dialog result option.
/// </summary>
public enum SaveOption
{
    /// <summary>
    /// Cancel is value zero, so a default result reads as Cancel.
    /// </summary>
    Cancel,
    Overwrite,
    SaveAs
}
