/*
 * Holds a converted image as frames of packed pixels, along with the source size, the duration and
 * an animated flag, and renders those frames for one orientation. Render passes each frame through
 * MediaConverter.TransformPixels and then writes every pixel twice: as BGRA bytes for a frozen
 * preview bitmap, and as a big-endian RGB565 word appended to one buffer sized for FrameCount
 * frames.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Msu2GifWriter.Windows;

internal sealed class MediaResult
{
    private const int FrameWidth = MediaConverter.Width;
    private const int FrameHeight = MediaConverter.Height;
    private const int FrameCount = MediaConverter.FrameCount;

    public MediaResult(int sourceWidth, int sourceHeight, int durationMs, bool animated, uint[][] baseFrames)
    {
        SourceWidth = sourceWidth;
        SourceHeight = sourceHeight;
        DurationMs = durationMs;
        Animated = animated;
        BaseFrames = baseFrames;
    }

    public int SourceWidth { get; }

    public int SourceHeight { get; }

    public int DurationMs { get; }

    public bool Animated { get; }

    /// <summary>
    /// One uint per pixel, with blue in bits 0–7, green in bits 8–15 and red in bits 16–23, as
    /// Render reads them.
    /// </summary>
    public uint[][] BaseFrames { get; }

    public RenderedMedia Render(OrientationMode orientation)
    {
        var rgb565 = new byte[FrameWidth * FrameHeight * 2 * FrameCount];
        var previewFrames = new List<BitmapSource>(FrameCount);
        int offset = 0;

        foreach (uint[] baseFrame in BaseFrames)
        {
            uint[] pixels = MediaConverter.TransformPixels(baseFrame, orientation);
            var bgra = new byte[FrameWidth * FrameHeight * 4];
            int index = 0;

            foreach (uint pixel in pixels)
            {
                byte blue = (byte)pixel;
                byte green = (byte)(pixel >> 8);
                byte red = (byte)(pixel >> 16);
                bgra[index++] = blue;
                bgra[index++] = green;
                bgra[index++] = red;
                // Preview pixels are always fully opaque.
                bgra[index++] = 255;

                // Keeps the top 5, 6 and 5 bits of red, green and blue. For example, red 255,
                // green 128 and blue 64 pack to 0xFC08, stored high byte first as FC 08.
                ushort packed = (ushort)(((red >> 3) << 11) | ((green >> 2) << 5) | (blue >> 3));
                rgb565[offset++] = (byte)(packed >> 8);
                rgb565[offset++] = (byte)packed;
            }

            BitmapSource frame = BitmapSource.Create(
                FrameWidth, FrameHeight, 96, 96, PixelFormats.Bgra32, null, bgra, FrameWidth * 4);
            // A frozen bitmap is immutable and can be used from any thread.
            frame.Freeze();
            previewFrames.Add(frame);
        }

        // The preview interval is the duration split evenly over FrameCount frames by integer
        // division, and it is never below 20 ms.
        return new RenderedMedia(rgb565, previewFrames, Math.Max(20, DurationMs / FrameCount));
    }
}
