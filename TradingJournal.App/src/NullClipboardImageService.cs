/*
 * Satisfies IClipboardImageService with a completed task whose result is always null, so callers
 * see an empty clipboard and no clipboard is touched.
 */
namespace TradingJournal.App;

/// <summary>
/// Always reports an empty clipboard. The production <c>App</c> wires the real
/// Avalonia clipboard read; in headless tests (where the clipboard is
/// unavailable or non-deterministic) a stubbed
/// <see cref="IClipboardImageService"/> is used rather than depending on the host OS.
/// </summary>
public sealed class NullClipboardImageService : IClipboardImageService
{
    public Task<byte[]?> TryGetImageAsPngAsync() => Task.FromResult<byte[]?>(null);
}
