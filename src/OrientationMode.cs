/*
 * Names the four pixel orientations that TransformPixels applies to a frame.
 */
namespace Msu2GifWriter.Windows;

internal enum OrientationMode
{
    Normal = 0,
    Rotate180 = 1,
    MirrorHorizontal = 2,
    MirrorVertical = 3,
}
