/*
 * Pairs RGB565 image bytes with WPF preview frames and their display interval in milliseconds.
 */
using System.Windows.Media.Imaging;

namespace Msu2GifWriter.Windows;

internal sealed record RenderedMedia(
    byte[] Rgb565,
    IReadOnlyList<BitmapSource> PreviewFrames,
    int PreviewIntervalMs);
