/*
 * Tests MediaConverter.Convert on two GIF files from a data folder next to the test assembly, and
 * tests TransformPixels on a generated frame. Each animated or still source must become 36 frames
 * of 160×80 pixels. An animated source is sampled over its total duration. A still source is
 * repeated and cover-cropped. The orientation test checks the four corners and that each result is
 * a new array holding the same values.
 */
using Msu2GifWriter.Windows;
using Xunit;

namespace Msu2GifWriter.Tests;

public class MediaConverterTests
{
    /// <summary>
    /// Opaque colours packed as 0xAARRGGBB, compared directly with output pixels.
    /// </summary>
    private const uint Red = 0xFFFF0000, Green = 0xFF00FF00, Blue = 0xFF0000FF;

    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    [Fact]
    public void AnimatedGifIsResampledOverItsDuration()
    {
        var reports = new List<(int Done, int Total)>();
        var media = MediaConverter.Convert(Data("animated.gif"), new SyncProgress<(int Done, int Total)>(reports.Add));

        // Delays 300, 100 and 100 ms end at 300, 400 and 500; output n samples n × 500 / 36 ms.
        Assert.True(media.Animated);
        Assert.Equal(500, media.DurationMs);
        Assert.Equal((8, 4), (media.SourceWidth, media.SourceHeight));
        Assert.Equal(36, media.BaseFrames.Length);
        Assert.All(media.BaseFrames, frame => Assert.Equal(160 * 80, frame.Length));
        // Sample n falls at n × 500 / 36 ms, so red lasts while that is below 300 (n = 0…21,
        // giving 22 frames). Green lasts while it is below 400 (n = 22…28, giving 7 frames), and
        // blue covers n = 29…35 (7 frames).
        uint[] expected = [.. Enumerable.Repeat(Red, 22), .. Enumerable.Repeat(Green, 7), .. Enumerable.Repeat(Blue, 7)];
        // Distinct().Single() fails unless every pixel of a frame is the same colour.
        Assert.Equal(expected, media.BaseFrames.Select(frame => frame.Distinct().Single()));
        // Because SyncProgress calls back at once, the last entry is already present when Convert
        // returns.
        Assert.Equal((36, 36), reports[^1]);
    }

    [Fact]
    public void StillIsRepeatedAndCoverCropped()
    {
        // Rows red, green, blue, white: filling 160×80 from 4×4 keeps the middle two rows.
        var media = MediaConverter.Convert(Data("still.gif"), null);

        Assert.False(media.Animated);
        Assert.Equal(3600, media.DurationMs);
        Assert.Equal(36, media.BaseFrames.Length);
        Assert.All(media.BaseFrames, frame => Assert.Equal(media.BaseFrames[0], frame));
        var frame = media.BaseFrames[0];
        // Scaling 4×4 by 40 to cover 160 wide gives 160×160, and cropping 40 rows from the top and
        // the bottom leaves source rows 1 and 2, each 40 output rows tall.
        Assert.All(frame[..(160 * 40)], pixel => Assert.Equal(Green, pixel));
        Assert.All(frame[(160 * 40)..], pixel => Assert.Equal(Blue, pixel));
    }

    [Fact]
    public void TransformPixelsMovesEachCornerForEveryOrientation()
    {
        // Pixel value = y × 160 + x, so each value names where it came from.
        var source = Enumerable.Range(0, 160 * 80).Select(value => (uint)value).ToArray();
        // Indices of the four corners. Since each value equals its index, the same numbers serve
        // both as positions and as expected origins.
        uint topLeft = 0, topRight = 159, bottomLeft = 79 * 160, bottomRight = 79 * 160 + 159;
        var cases = new Dictionary<OrientationMode, uint[]>
        {
            [OrientationMode.Normal] = [topLeft, topRight, bottomLeft, bottomRight],
            [OrientationMode.Rotate180] = [bottomRight, bottomLeft, topRight, topLeft],
            [OrientationMode.MirrorHorizontal] = [topRight, topLeft, bottomRight, bottomLeft],
            [OrientationMode.MirrorVertical] = [bottomLeft, bottomRight, topLeft, topRight],
        };
        foreach (var (mode, corners) in cases)
        {
            var result = MediaConverter.TransformPixels(source, mode);
            Assert.NotSame(source, result);
            // Reads the result at each corner position. For example, under Rotate180, result[0]
            // must hold 12799, the source's bottom-right pixel.
            Assert.Equal(corners, new[] { result[topLeft], result[topRight], result[bottomLeft], result[bottomRight] });
            // Equal sorted contents show the result is a permutation, with no pixel dropped or
            // duplicated.
            Assert.Equal(source.Order(), result.Order());
        }
    }
}

/// <summary>Reports on the caller's thread, unlike Progress, so the last report is seen at once.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
