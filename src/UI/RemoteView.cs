/*
 * Draws the remote frame centered and downscaled inside the control, and turns mouse and key input
 * into events whose positions are normalized to 0..1 over the drawn frame. Attach subscribes to a
 * RemoteScreen's Changed event so that each new frame triggers a repaint. Mouse input is dropped
 * while there is no frame or while InputEnabled is false. The control always swallows keys but
 * forwards them only when input is enabled.
 */
using DistantDesktop.Core;

namespace DistantDesktop.UI;

/// <summary>
/// Renders the remote screen and captures input when it has focus. Everything is rescaled against
/// the current window size.
/// </summary>
public sealed class RemoteView : Control
{
    public RemoteScreen? Screen { get; private set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool InputEnabled { get; set; } = true;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string? OverlayText { get; set; }

    /// <summary>
    /// Coordinates are fractions of the drawn frame: 0 at the left or top edge and 1 at the right
    /// or bottom.
    /// </summary>
    public event Action<double, double>? PointerMoved;
    public event Action<MouseButton, bool>? PointerButton;
    public event Action<int>? PointerWheel;
    public event Action<ushort, bool, bool>? KeyPressed;

    private Rectangle _fitted = Rectangle.Empty;
    private bool _hasFocus;

    public RemoteView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Color.FromArgb(12, 13, 17);
        TabStop = true;
        Cursor = Cursors.Cross;
    }

    public void Attach(RemoteScreen screen)
    {
        // Attaching the same screen again returns early, so Changed is never subscribed twice.
        if (ReferenceEquals(Screen, screen))
            return;

        if (Screen is not null)
            Screen.Changed -= OnScreenChanged;

        Screen = screen;
        if (Screen is not null)
            Screen.Changed += OnScreenChanged;

        Invalidate();
    }

    private void OnScreenChanged()
    {
        // Changed may be raised off the UI thread. BeginInvoke queues the repaint onto the
        // control's thread, and it needs a live handle to do so.
        if (IsHandleCreated && !IsDisposed)
            BeginInvoke((MethodInvoker)Invalidate);
    }

    private Rectangle FittedRect
    {
        get
        {
            var size = Screen?.Size ?? Size.Empty;
            if (size.IsEmpty)
                return Rectangle.Empty;

            var width = size.Width;
            var height = size.Height;

            // Downscale to fit, never upscale past 1:1 — small frames stay crisp instead of
            // turning into a blur, and the window can be resized freely without waiting for the
            // next frame from the peer.
            if (width > ClientSize.Width || height > ClientSize.Height)
            {
                // A 1920×1080 frame in a 960×800 client gives scale min(0.5, 0.74) = 0.5, so it is
                // drawn at 960×540 at (0, 130). An 800×600 frame in a 1000×700 client stays
                // unscaled at (100, 50).
                var scale = Math.Min((double)ClientSize.Width / width, (double)ClientSize.Height / height);
                width = Math.Max(1, (int)Math.Round(width * scale));
                height = Math.Max(1, (int)Math.Round(height * scale));
            }

            var x = (ClientSize.Width - width) / 2;
            var y = (ClientSize.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _fitted = FittedRect;
        Invalidate();
    }

    private bool TryNormalize(Point point, out double nx, out double ny)
    {
        var rect = FittedRect;
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            nx = ny = 0;
            return false;
        }

        // Points in the letterbox bars clamp to the nearest edge. With the 960×540 rectangle at
        // (0, 130), the point (480, 400) gives (0.5, 0.5) and the point (480, 50) gives ny 0.
        nx = Math.Clamp((double)(point.X - rect.X) / rect.Width, 0.0, 1.0);
        ny = Math.Clamp((double)(point.Y - rect.Y) / rect.Height, 0.0, 1.0);
        return true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Any click takes focus, so keystrokes follow the pointer into the view.
        Focus();

        if (!InputEnabled || !TryNormalize(e.Location, out _, out _))
            return;

        // Buttons other than left, right and middle are all reported as X1.
        var button = e.Button switch
        {
            MouseButtons.Left => MouseButton.Left,
            MouseButtons.Right => MouseButton.Right,
            MouseButtons.Middle => MouseButton.Middle,
            _ => MouseButton.X1,
        };

        // Capture keeps mouse-up and move events arriving here while a drag leaves the control.
        Capture = true;
        PointerButton?.Invoke(button, true);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);

        if (!InputEnabled || !TryNormalize(e.Location, out _, out _))
            return;

        var button = e.Button switch
        {
            MouseButtons.Left => MouseButton.Left,
            MouseButtons.Right => MouseButton.Right,
            MouseButtons.Middle => MouseButton.Middle,
            _ => MouseButton.X1,
        };

        Capture = false;
        PointerButton?.Invoke(button, false);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        if (!InputEnabled || !TryNormalize(e.Location, out var nx, out var ny))
            return;

        PointerMoved?.Invoke(nx, ny);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);

        if (!InputEnabled || !TryNormalize(e.Location, out _, out _))
            return;

        PointerWheel?.Invoke(e.Delta);
    }

    /// <summary>
    /// Returning true stops arrow, Tab and similar keys from being used for focus navigation, so
    /// they reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        e.Handled = true;
        // SuppressKeyPress stops the matching character event, so the local control never acts on
        // the key.
        e.SuppressKeyPress = true;

        if (!InputEnabled)
            return;

        // KeyCode has the modifier bits stripped, and Shift, Ctrl and Alt arrive as their own key
        // events.
        var vk = (ushort)e.KeyCode;
        if (vk != 0)
            KeyPressed?.Invoke(vk, true, InputInjector.IsExtendedKey(vk));
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        e.Handled = true;
        e.SuppressKeyPress = true;

        if (!InputEnabled)
            return;

        var vk = (ushort)e.KeyCode;
        if (vk != 0)
            KeyPressed?.Invoke(vk, false, InputInjector.IsExtendedKey(vk));
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        _hasFocus = true;
        Invalidate();
    }

    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        _hasFocus = false;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The rectangle is recomputed on every paint because the frame size can change without a
        // resize.
        _fitted = FittedRect;

        if (_fitted.Width > 0 && Screen is not null)
        {
            Screen.Draw(e.Graphics, _fitted);
        }
        else
        {
            TextRenderer.DrawText(e.Graphics, "Waiting for the remote screen...", Font,
                ClientRectangle, Color.FromArgb(120, 124, 138),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        if (!string.IsNullOrEmpty(OverlayText))
        {
            var measured = TextRenderer.MeasureText(e.Graphics, OverlayText, Font);
            // The box sits in the top-right corner, with its right edge 6 pixels in and its top 12
            // pixels down. The text has 8 pixels of padding on each side and 4 above and below.
            var box = new Rectangle(ClientSize.Width - measured.Width - 22, 12,
                measured.Width + 16, measured.Height + 8);

            using (var back = new SolidBrush(Color.FromArgb(215, 20, 24, 32)))
                e.Graphics.FillRectangle(back, box);

            TextRenderer.DrawText(e.Graphics, OverlayText, Font, box,
                Color.FromArgb(235, 236, 242),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // The one-pixel frame is drawn last, over the image, and turns blue while the view has
        // focus.
        using var border = new Pen(_hasFocus ? Color.FromArgb(90, 130, 245) : Color.FromArgb(40, 42, 52));
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}
