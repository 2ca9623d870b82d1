using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace DistantDesktop.Core;

/// <summary>
/// A frame buffer the viewer decodes into off the UI thread. Full frames and tile packets decode
/// into the buffer under <c>_sync</c>; the UI thread calls <see cref="Draw"/> to blit the
/// current buffer into its control.
/// <para>
/// <see cref="Changed"/> fires after the buffer's contents have been updated.
/// </para>
/// </summary>
public sealed class RemoteScreen : IDisposable
{
    /// <summary>
    /// Bitmaps aren't thread-safe: mutation here and reading <see cref="Size"/>/<see cref="Draw"/>
    /// must not overlap, so every touch goes through <c>_sync</c>.
    /// </summary>
    private readonly object _sync = new();

    private Bitmap? _bitmap;
    private bool _disposed;

    /// <summary>Raised after each successful frame/tile/<see cref="EnsureSize"/> update (outside <see cref="_sync"/>). Subscribers must marshal to the UI thread themselves.</summary>
    public event Action? Changed;

    public Size Size
    {
        get
        {
            lock (_sync)
            {
                return _bitmap?.Size ?? Size.Empty;
            }
        }
    }

    /// <summary>
    /// Blanks the buffer to <c>width × height</c> when the host's screen size changes, without
    /// waiting for the next tile or full frame.
    /// </summary>
    public void EnsureSize(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        bool fireChanged;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            if (_bitmap is not null && _bitmap.Width == width && _bitmap.Height == height)
            {
                return;
            }

            _bitmap?.Dispose();
            _bitmap = new Bitmap(width, height);
            using Graphics g = Graphics.FromImage(_bitmap);
            g.Clear(Color.Black);
            fireChanged = true;
        }

        if (fireChanged)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Decodes and paints each tile's JPEG into the buffer in place, under <c>_sync</c>.
    /// </summary>
    public void ApplyTiles(IReadOnlyList<ScreenTile> tiles)
    {
        if (tiles.Count == 0)
        {
            return;
        }

        lock (_sync)
        {
            if (_disposed || _bitmap is null)
            {
                return;
            }

            using Graphics g = Graphics.FromImage(_bitmap);
            foreach (ScreenTile tile in tiles)
            {
                DrawJpeg(g, tile);
            }
        }

        Changed?.Invoke();
    }

    /// <summary>Decodes a full-frame JPEG into the buffer, resizing the buffer if the frame's size differs.</summary>
    public void ApplyFullFrame(byte[] jpeg)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            using var ms = new MemoryStream(jpeg, writable: false);
            using Image decoded = Image.FromStream(ms);
            if (decoded.Width <= 0 || decoded.Height <= 0)
            {
                return;
            }

            if (_bitmap is null || _bitmap.Width != decoded.Width || _bitmap.Height != decoded.Height)
            {
                _bitmap?.Dispose();
                _bitmap = new Bitmap(decoded.Width, decoded.Height);
            }

            using Graphics g = Graphics.FromImage(_bitmap);
            g.Clear(Color.Black);
            g.DrawImage(decoded, new Rectangle(0, 0, decoded.Width, decoded.Height));
        }

        Changed?.Invoke();
    }

    /// <summary>Blits the buffer into <paramref name="destination"/> on <paramref name="target"/>.</summary>
    public void Draw(Graphics target, Rectangle destination)
    {
        lock (_sync)
        {
            if (_disposed || _bitmap is null)
            {
                return;
            }

            target.DrawImage(_bitmap, destination);
        }
    }

    private static void DrawJpeg(Graphics g, ScreenTile tile)
    {
        if (tile.Jpeg.Length == 0 || tile.W <= 0 || tile.H <= 0)
        {
            return;
        }

        try
        {
            using var ms = new MemoryStream(tile.Jpeg, writable: false);
            using Image img = Image.FromStream(ms);
            g.DrawImage(img, new Rectangle(tile.X, tile.Y, tile.W, tile.H));
        }
        catch
        {
            // One bad tile's JPEG shouldn't cost the rest of the frame.
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _bitmap?.Dispose();
            _bitmap = null;
        }
    }
}
