using Avalonia;
using SkiaSharp;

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

    /// <summary>
    /// The preview of an image: scaled down to fit within <see cref="Size"/> (never up) and
    /// encoded as JPEG at <see cref="JpegQuality"/>. Throws when the bytes are no image.
    /// </summary>
    public static byte[] Create(byte[] imageData)
    {
        ArgumentNullException.ThrowIfNull(imageData);
        using var source = SKBitmap.Decode(imageData)
            ?? throw new ArgumentException("The data is not an image.", nameof(imageData));
        var scale = Math.Min(1.0, Math.Min((double)Size.Width / source.Width, (double)Size.Height / source.Height));
        var info = new SKImageInfo(
            Math.Max(1, (int)Math.Round(source.Width * scale)),
            Math.Max(1, (int)Math.Round(source.Height * scale)));
        using var scaled = source.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        using var image = SKImage.FromBitmap(scaled);
        using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, JpegQuality);
        return encoded.ToArray();
    }
}
