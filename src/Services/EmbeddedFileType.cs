/*
 * Classifies embedded files as WEM or BNK; the zero default is Unknown.
 */
namespace SoundFactory.Services;

public enum EmbeddedFileType
{
    Unknown,
    WEM,
    BNK
}
