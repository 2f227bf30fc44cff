/*
 * Pulls an image off the system clipboard and returns it as PNG bytes, or null when there is none
 * or anything fails. The clipboard is fetched through the provider on every call and read once
 * with TryGetDataAsync. That data is tried first as a bitmap, which BitmapToPng re-encodes, and
 * then as raw bytes under each listed platform format. Each stage has its own catch, so a failure
 * in one only moves on to the next.
 */
using System.IO;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;

namespace TradingJournal.App;

/// <summary>
/// Reads a bitmap from the real OS-level clipboard via <c>TryGetDataAsync</c>.
/// </summary>
/// <remarks>
/// <para>An image copied to the clipboard (Ctrl+C or a screen-capture tool) can be
/// pasted into the journal.</para>
/// <para>The clipboard may hold its image under several representations. A bitmap is tried
/// first; raw PNG bytes under the common platform formats cover the rest.
/// Every failure returns <see langword="null"/> — the boundary never throws, so a flaky clipboard
/// cannot take the trade form down with it.</para>
/// </remarks>
public sealed class AvaloniaClipboardImageService : IClipboardImageService
{
    private readonly Func<IClipboard?> _clipboardProvider;

    /// <summary>
    /// <paramref name="clipboardProvider"/> resolves the live clipboard per call — it is
    /// <c>null</c> while no top-level window exists (startup, and headless tests), in which
    /// case the service reports an empty clipboard rather than throwing.
    /// </summary>
    public AvaloniaClipboardImageService(Func<IClipboard?> clipboardProvider)
    {
        ArgumentNullException.ThrowIfNull(clipboardProvider);
        _clipboardProvider = clipboardProvider;
    }

    public async Task<byte[]?> TryGetImageAsPngAsync()
    {
        var clipboard = _clipboardProvider();
        if (clipboard is null)
        {
            return null;
        }

        IAsyncDataTransfer? data;
        try
        {
            // ConfigureAwait(false) means the code after each await in this method may continue on
            // a thread-pool thread instead of the caller's.
            data = await clipboard.TryGetDataAsync().ConfigureAwait(false);
        }
        catch
        {
            return null;
        }

        if (data is null)
        {
            return null;
        }

        // The transfer is disposed only after every representation has been tried, since each
        // attempt reads from it.
        using (data)
        {
            try
            {
                var bitmap = await data.TryGetBitmapAsync().ConfigureAwait(false);
                if (bitmap is not null)
                {
                    return BitmapToPng(bitmap);
                }
            }
            catch
            {
                // Fall through to raw-bytes formats below.
            }

            // Formats are tried in this order, and the first non-null byte array wins. Those bytes
            // are returned as stored, without being decoded or re-encoded.
            foreach (var format in new[] { "PNG", "image/png" })
            {
                try
                {
                    var dataFormat = DataFormat.CreateBytesPlatformFormat(format);
                    var bytes = await data.TryGetValueAsync(dataFormat).ConfigureAwait(false);
                    if (bytes is not null)
                    {
                        return bytes;
                    }
                }
                catch
                {
                    // Next format.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Re-encodes the decoded bitmap as PNG into a memory stream and returns the stream's contents
    /// as an array.
    /// </summary>
    private static byte[] BitmapToPng(Bitmap bitmap)
    {
        using var stream = new MemoryStream();
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        return stream.ToArray();
    }
}
