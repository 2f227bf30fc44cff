using Avalonia;

namespace TradingJournal.App;

/// <summary>
/// Sizing for the photo previews drawn across the journal.
/// </summary>
/// <remarks>
/// <para>One place for the dimensions, so a picture never renders at different
/// sizes in different places.</para>
/// <para><see cref="Size"/> is the pixel size of the decoded <i>source</i>, not of
/// its container.</para>
/// </remarks>
internal static class AttachmentThumbnail
{
    /// <summary>
    /// Decode dimensions: 320 by 216.
    /// </summary>
    public static readonly PixelSize Size = new(320, 216);

    /// <summary>
    /// JPEG quality used for thumbnails.
    /// </summary>
    public const int JpegQuality = 80;
}
