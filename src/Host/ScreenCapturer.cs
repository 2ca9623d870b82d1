using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using DistantDesktop.Core;

namespace DistantDesktop.Host;

/// <summary>
/// Captures the host's screen (or one region of it), scales it and encodes it as JPEG: a full frame
/// the first time, after <see cref="ForceKeyframe"/> and when the size changes, and otherwise only
/// the tiles whose pixels changed since the last capture.
/// </summary>
public sealed class ScreenCapturer : IDisposable
{
    private const int TileSize = 64;
    private static readonly ImageCodecInfo JpegCodec =
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

    private int[]? _previous;
    private Size _previousSize;
    private volatile bool _keyframe = true;

    public int ScalePercent { get; set; } = 100;
    public int Quality { get; set; } = 70;

    /// <summary>The screen rectangle to capture; <see cref="Rectangle.Empty"/> captures the whole virtual screen.</summary>
    public Rectangle CaptureRegion { get; set; }

    public void ForceKeyframe() => _keyframe = true;

    public CapturedFrame Capture()
    {
        var region = CaptureRegion.IsEmpty ? WinApi.VirtualScreenBounds : CaptureRegion;
        var size = new Size(Math.Max(1, region.Width * ScalePercent / 100), Math.Max(1, region.Height * ScalePercent / 100));

        using var frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        using (var screen = new Bitmap(region.Width, region.Height, PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(frame))
        {
            using (var sg = Graphics.FromImage(screen))
                sg.CopyFromScreen(region.Location, Point.Empty, region.Size);
            g.DrawImage(screen, new Rectangle(Point.Empty, size));
        }

        var pixels = ReadPixels(frame);
        var previous = _previous;
        _previous = pixels;
        var full = _keyframe || previous is null || _previousSize != size;
        _previousSize = size;
        if (full)
        {
            _keyframe = false;
            return new CapturedFrame(size, true, Encode(frame), new List<ScreenTile>());
        }

        var tiles = new List<ScreenTile>();
        for (var y = 0; y < size.Height; y += TileSize)
        {
            for (var x = 0; x < size.Width; x += TileSize)
            {
                var rect = Rectangle.Intersect(new Rectangle(x, y, TileSize, TileSize), new Rectangle(Point.Empty, size));
                if (!Changed(previous!, pixels, size.Width, rect))
                    continue;
                using var tile = frame.Clone(rect, frame.PixelFormat);
                tiles.Add(new ScreenTile((short)rect.X, (short)rect.Y, (short)rect.Width, (short)rect.Height, Encode(tile)));
            }
        }

        return new CapturedFrame(size, false, null, tiles);
    }

    private static bool Changed(int[] before, int[] after, int stride, Rectangle rect)
    {
        for (var y = rect.Top; y < rect.Bottom; y++)
        {
            var row = y * stride;
            if (!before.AsSpan(row + rect.X, rect.Width).SequenceEqual(after.AsSpan(row + rect.X, rect.Width)))
                return true;
        }

        return false;
    }

    private static int[] ReadPixels(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var pixels = new int[bitmap.Width * bitmap.Height];
            for (var y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width, bitmap.Width);
            return pixels;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private byte[] Encode(Image image)
    {
        using var ms = new MemoryStream();
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Quality);
        image.Save(ms, JpegCodec, parameters);
        return ms.ToArray();
    }

    public void Dispose() => _previous = null;
}
