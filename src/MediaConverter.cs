/*
 * Turns an image file into 36 centre-cropped 160×80 frames of opaque 0xFFRRGGBB pixels. Convert
 * decodes a .gif through System.Drawing. It samples an animated GIF's frames by time across the 36
 * outputs, and repeats one frame for any other GIF. Other extensions, and files System.Drawing
 * rejects, go through WPF, which yields one repeated still. Each route reads pixels into a flat
 * row-major array at source size and hands it to ScaleCover. TransformPixels separately applies an
 * OrientationMode to a frame already at output size.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Msu2GifWriter.Windows;

internal static class MediaConverter
{
    public const int Width = 160;
    public const int Height = 80;
    public const int FrameCount = 36;
    /// <summary>
    /// Two bytes per output pixel gives 25,600 bytes per frame and 921,600 for all 36, the length
    /// ProgramAnimation requires.
    /// </summary>
    public const int BytesPerFrame = Width * Height * 2;
    public const int ImageBytes = BytesPerFrame * FrameCount;

    public static MediaResult Convert(string path, IProgress<(int Done, int Total)>? progress)
    {
        if (Path.GetExtension(path).ToLowerInvariant() != ".gif") return ConvertWpfStatic(path, progress);
        try
        {
            using var source = Image.FromFile(path);
            var dimensions = source.FrameDimensionsList;
            var time = dimensions.Length > 0 ? new FrameDimension(dimensions[0]) : null;
            var count = time is null ? 1 : source.GetFrameCount(time);
            // A one-frame GIF, or a non-GIF file named .gif, falls through to the still route
            // below.
            if (source.RawFormat.Guid == ImageFormat.Gif.Guid && count > 1)
            {
                var delays = ReadGifDelays(source, count);
                var duration = Math.Max(10, delays.Sum());
                var cumulative = new int[count];
                var sum = 0;
                // Cumulative end times map a sample time to a source frame. For example, delays of
                // 100, 200 and 300 ms give end times 100, 300 and 600, and a duration of 600.
                for (var index = 0; index < count; index++) { sum += delays[index]; cumulative[index] = sum; }
                var frames = new uint[FrameCount][];
                var cached = -1;
                uint[]? cache = null;
                for (var output = 0; output < FrameCount; output++)
                {
                    // The long cast keeps output×duration from overflowing. With duration 600,
                    // output 6 samples at 100 ms, and the first end time above 100 is index 1.
                    // When no end time is above the sample, the last frame is used.
                    var sampleTime = (int)((long)output * duration / FrameCount);
                    var sourceFrame = Array.FindIndex(cumulative, value => value > sampleTime);
                    if (sourceFrame < 0) sourceFrame = count - 1;
                    // Decoding and scaling are reused while consecutive samples hit the same
                    // source frame, but each output still gets its own copy.
                    if (sourceFrame != cached)
                    {
                        source.SelectActiveFrame(time!, sourceFrame);
                        cache = ScaleCover(ReadFrame(source), source.Width, source.Height);
                        cached = sourceFrame;
                    }
                    frames[output] = (uint[])cache!.Clone();
                    progress?.Report((output + 1, FrameCount));
                }
                return new MediaResult(source.Width, source.Height, duration, true, frames);
            }

            // Rotation happens before reading pixels, so the reported Width and Height are the
            // rotated size.
            ApplyExifOrientation(source);
            var pixels = ScaleCover(ReadFrame(source), source.Width, source.Height);
            var still = new uint[FrameCount][];
            for (var output = 0; output < FrameCount; output++)
            {
                still[output] = (uint[])pixels.Clone();
                progress?.Report((output + 1, FrameCount));
            }
            return new MediaResult(source.Width, source.Height, durationMs: 3600, animated: false, still);
        }
        catch (OutOfMemoryException)
        {
            // System.Drawing signals unsupported or malformed files with OutOfMemoryException or
            // ArgumentException, and both retry through WPF as a still.
            return ConvertWpfStatic(path, progress);
        }
        catch (ArgumentException)
        {
            return ConvertWpfStatic(path, progress);
        }
    }

    /// <summary>
    /// Uses only the first decoded frame, and throws InvalidDataException when there is none.
    /// </summary>
    private static MediaResult ConvertWpfStatic(string path, IProgress<(int Done, int Total)>? progress)
    {
        using var stream = File.OpenRead(path);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0) throw new InvalidDataException("文件中没有可用图像。");
        var source = new FormatConvertedBitmap(ApplyWpfOrientation(decoder.Frames[0]), PixelFormats.Bgra32, null, 0);
        source.Freeze();
        var sourceWidth = source.PixelWidth; var sourceHeight = source.PixelHeight;
        var stride = sourceWidth * 4;
        var bytes = new byte[stride * sourceHeight];
        source.CopyPixels(bytes, stride, 0);
        var pixels = new uint[sourceWidth * sourceHeight];
        for (var index = 0; index < pixels.Length; index++)
        {
            var offset = index * 4;
            // Bgra32 bytes are blue, green, red, alpha. Alpha is dropped rather than composited,
            // so transparent pixels keep their stored colour. ReadFrame instead draws over black.
            pixels[index] = 0xFF000000u | ((uint)bytes[offset + 2] << 16) | ((uint)bytes[offset + 1] << 8) | bytes[offset + 0];
        }
        var cover = ScaleCover(pixels, sourceWidth, sourceHeight);
        var frames = new uint[FrameCount][];
        for (var output = 0; output < FrameCount; output++) { frames[output] = (uint[])cover.Clone(); progress?.Report((output + 1, FrameCount)); }
        return new MediaResult(sourceWidth, sourceHeight, 3600, false, frames);
    }

    /// <summary>
    /// Only orientation values 3, 6 and 8 rotate. Any other value, a missing tag or a failing query
    /// returns the source unchanged.
    /// </summary>
    private static BitmapSource ApplyWpfOrientation(BitmapSource source)
    {
        if (source.Metadata is not BitmapMetadata metadata) return source;
        object? value = null;
        try { value = metadata.GetQuery("/app1/ifd/{ushort=274}"); } catch { return source; }
        var orientation = value switch { ushort number => number, uint number => (int)number, _ => 1 };
        Transform? transform = orientation switch
        {
            3 => new RotateTransform(180), 6 => new RotateTransform(90), 8 => new RotateTransform(270), _ => null
        };
        if (transform is null) return source;
        var rotated = new TransformedBitmap(source, transform); rotated.Freeze(); return rotated;
    }

    /// <summary>
    /// Rotates or flips in place for EXIF orientations 2 to 8. It then removes the tag, so the
    /// image no longer carries an orientation that disagrees with its upright pixels. Any failure
    /// leaves the image as it was.
    /// </summary>
    private static void ApplyExifOrientation(Image image)
    {
        if (!image.PropertyIdList.Contains(0x0112)) return;
        try
        {
            var item = image.GetPropertyItem(0x0112);
            var bytes = item?.Value;
            if (bytes is null || bytes.Length < 2) return;
            var orientation = BitConverter.ToUInt16(bytes, 0);
            var flip = orientation switch
            {
                2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.RotateNoneFlipXY, 4 => RotateFlipType.RotateNoneFlipY,
                5 => RotateFlipType.Rotate90FlipX, 6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate90FlipY,
                8 => RotateFlipType.Rotate90FlipXY, _ => RotateFlipType.RotateNoneFlipNone
            };
            image.RotateFlip(flip);
            image.RemovePropertyItem(0x0112);
        }
        catch { }
    }

    /// <summary>
    /// Returns delays in milliseconds, one per frame, defaulting to 100. The property is read as
    /// 4-byte integers in hundredths of a second, and frames beyond its data keep the default.
    /// </summary>
    private static int[] ReadGifDelays(Image image, int count)
    {
        var delays = Enumerable.Repeat(100, count).ToArray();
        if (!image.PropertyIdList.Contains(0x5100)) return delays;
        try
        {
            var data = image.GetPropertyItem(0x5100)?.Value;
            if (data is null) return delays;
            for (var index = 0; index < count && index * 4 + 4 <= data.Length; index++)
            {
                var centiseconds = BitConverter.ToInt32(data, index * 4);
                // For example, 5 becomes 50 ms, 0 or a negative value becomes 100, and 1 becomes
                // 10, the minimum.
                delays[index] = centiseconds <= 0 ? 100 : Math.Max(10, centiseconds * 10);
            }
        }
        catch { }
        return delays;
    }

    /// <summary>
    /// Drawing onto a black 32-bit ARGB canvas flattens palettes and transparency before the pixels
    /// are copied out.
    /// </summary>
    private static uint[] ReadFrame(Image image)
    {
        using var argb = new Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(argb))
        {
            graphics.Clear(System.Drawing.Color.Black);
            graphics.DrawImage(image, new Rectangle(0, 0, argb.Width, argb.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
        }
        var output = new uint[argb.Width * argb.Height];
        var data = argb.LockBits(new Rectangle(0, 0, argb.Width, argb.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Each row is copied whole at the absolute stride, which can exceed Width×4, and only
            // the first Width pixels are kept.
            var stride = Math.Abs(data.Stride);
            var row = new byte[stride];
            for (var y = 0; y < argb.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(IntPtrForRow(data, y, argb.Height), row, 0, stride);
                for (var x = 0; x < argb.Width; x++)
                {
                    var offset = x * 4;
                    output[y * argb.Width + x] = 0xFF000000u | ((uint)row[offset + 2] << 16) | ((uint)row[offset + 1] << 8) | row[offset + 0];
                }
            }
        }
        finally { argb.UnlockBits(data); }
        return output;
    }

    /// <summary>
    /// With a negative stride, row y is taken as height−1−y counted from Scan0.
    /// </summary>
    private static IntPtr IntPtrForRow(this BitmapData data, int y, int height)
    {
        var source = data.Stride >= 0 ? y : height - 1 - y;
        return IntPtr.Add(data.Scan0, source * Math.Abs(data.Stride));
    }

    /// <summary>
    /// Scales by the larger ratio so the output is fully covered, crops the centre and samples
    /// nearest neighbour at pixel centres. For example, a 320×240 source gives scale 0.5 and a
    /// 320×160 crop with top 40, so output (0,0) reads source (1,41).
    /// </summary>
    private static uint[] ScaleCover(uint[] source, int sourceWidth, int sourceHeight)
    {
        var scale = Math.Max(Width / (double)sourceWidth, Height / (double)sourceHeight);
        var cropWidth = Width / scale; var cropHeight = Height / scale;
        var left = (sourceWidth - cropWidth) / 2.0; var top = (sourceHeight - cropHeight) / 2.0;
        var target = new uint[Width * Height];
        for (var y = 0; y < Height; y++)
        {
            var sy = Math.Clamp((int)Math.Floor(top + (y + 0.5) / scale), 0, sourceHeight - 1);
            for (var x = 0; x < Width; x++)
            {
                var sx = Math.Clamp((int)Math.Floor(left + (x + 0.5) / scale), 0, sourceWidth - 1);
                target[y * Width + x] = source[sy * sourceWidth + sx];
            }
        }
        return target;
    }

    /// <summary>
    /// Expects a Width×Height frame. Normal still returns a copy, so the result never aliases the
    /// input. For Rotate180, target (0,0) takes source (159,79).
    /// </summary>
    internal static uint[] TransformPixels(uint[] source, OrientationMode orientation)
    {
        if (orientation == OrientationMode.Normal) return (uint[])source.Clone();
        var target = new uint[source.Length];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
            {
                var sx = x; var sy = y;
                switch (orientation)
                {
                    case OrientationMode.Rotate180: sx = Width - 1 - x; sy = Height - 1 - y; break;
                    case OrientationMode.MirrorHorizontal: sx = Width - 1 - x; break;
                    case OrientationMode.MirrorVertical: sy = Height - 1 - y; break;
                }
                target[y * Width + x] = source[sy * Width + sx];
            }
        return target;
    }
}
