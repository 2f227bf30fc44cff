/*
 * The clipboard boundary the screenshots panel reads a pasted image through: the real clipboard in
 * the program, an always-empty one where no clipboard can be touched.
 */
namespace TradingJournal.App;

/// <summary>Reads an image from the clipboard as PNG bytes.</summary>
public interface IClipboardImageService
{
    /// <summary>The clipboard's image as PNG bytes, or <see langword="null"/> when it holds none.</summary>
    Task<byte[]?> TryGetImageAsPngAsync();
}
