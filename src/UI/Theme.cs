/*
 * Holds the shared dark palette and fonts, and builds labels, buttons, text boxes and check boxes
 * preset with them so every screen looks alike. The factories return new, unparented controls for
 * the caller to place. Colors and fonts are static, so all windows share the same instances.
 */
namespace DistantDesktop.UI;

public static class Theme
{
    public static readonly Color Background = Color.FromArgb(18, 19, 24);
    public static readonly Color Surface = Color.FromArgb(27, 29, 36);
    public static readonly Color SurfaceAlt = Color.FromArgb(34, 36, 45);
    public static readonly Color Border = Color.FromArgb(52, 55, 67);
    public static readonly Color Text = Color.FromArgb(232, 234, 240);
    public static readonly Color TextMuted = Color.FromArgb(145, 150, 165);
    public static readonly Color Accent = Color.FromArgb(63, 127, 255);
    public static readonly Color AccentHover = Color.FromArgb(96, 153, 255);
    public static readonly Color Danger = Color.FromArgb(235, 87, 87);
    public static readonly Color Success = Color.FromArgb(62, 191, 133);
    public static readonly Color Warning = Color.FromArgb(240, 181, 74);

    // Fonts are process-lifetime: re-creating them per window or per rebuild churns GDI handles.
    public static readonly Font Title = new("Segoe UI", 20F, FontStyle.Bold);
    public static readonly Font Heading = new("Segoe UI", 12F, FontStyle.Bold);
    public static readonly Font Body = new("Segoe UI", 9.5F);
    public static readonly Font MonoBig = new("Consolas", 27F, FontStyle.Bold);
    public static readonly Font MonoMid = new("Consolas", 15F, FontStyle.Bold);
    public static readonly Font Small = new("Segoe UI", 8.5F);

    /// <summary>
    /// Font and color default to Body and Text, and the transparent background lets the parent's
    /// color show through.
    /// </summary>
    public static Label Label(string text, Font? font = null, Color? color = null) => new()
    {
        Text = text,
        Font = font ?? Body,
        ForeColor = color ?? Text,
        AutoSize = true,
        BackColor = Color.Transparent,
    };

    /// <summary>
    /// Primary buttons use the accent color and the others use the alternate surface. Hover and
    /// pressed share one color, so a button has no separate pressed look.
    /// </summary>
    public static Button Button(string text, EventHandler? onClick = null, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            Font = Body,
            AutoSize = true,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(14, 7, 14, 7),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            BackColor = primary ? Accent : SurfaceAlt,
            ForeColor = Color.White,
        };

        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = primary ? AccentHover : Border;
        button.FlatAppearance.MouseDownBackColor = primary ? AccentHover : Border;

        // The handler is optional, so a button can be made first and wired up later.
        if (onClick is not null)
            button.Click += onClick;

        return button;
    }

    /// <summary>
    /// Input is capped at 64 characters, and the placeholder shows only while the box is empty.
    /// </summary>
    public static TextBox TextBox(string placeholder, int width = 240) => new()
    {
        Width = width,
        Font = Body,
        BackColor = SurfaceAlt,
        ForeColor = Text,
        BorderStyle = BorderStyle.FixedSingle,
        PlaceholderText = placeholder,
        MaxLength = 64,
    };

    /// <summary>
    /// Unlike Label, the check box always uses Body and Text.
    /// </summary>
    public static CheckBox CheckBox(string text, bool isChecked) => new()
    {
        Text = text,
        Checked = isChecked,
        Font = Body,
        ForeColor = Text,
        AutoSize = true,
        BackColor = Color.Transparent,
    };
}
