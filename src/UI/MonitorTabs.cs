/*
 * Shows a row of tab buttons, "All" plus one per remote monitor, and reports the user's picks
 * through SelectionChanged. SetMonitors rebuilds the buttons and SetSelected sets the highlighted
 * index and the host lock. A click never moves the highlight itself; it only moves when
 * SetSelected is called again. The _updating flag mutes clicks while the buttons are being
 * rebuilt.
 */
using DistantDesktop.Core;

namespace DistantDesktop.UI;

/// <summary>
/// Chooser for which remote monitor is shown, or "All" for the desktop spanning every one of
/// them. Hidden when there is only one monitor, where there is nothing to choose.
/// </summary>
public sealed class MonitorTabs : FlowLayoutPanel
{
    public event Action<int>? SelectionChanged;   // -1 means "All"

    private readonly List<Button> _tabs = [];
    private readonly Label _lockNote = Theme.Label("", Theme.Small, Theme.Warning);

    private IReadOnlyList<MonitorBounds> _monitors = Array.Empty<MonitorBounds>();
    /// <summary>
    /// The value -1 selects "All", and Normalize stores any index outside the monitor list as -1
    /// too.
    /// </summary>
    private int _selected = MonitorSelection.AllMonitorsIndex;
    private bool _locked;
    private bool _updating;

    public MonitorTabs()
    {
        FlowDirection = FlowDirection.LeftToRight;
        WrapContents = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScroll = false;
        BackColor = Color.Transparent;
        Margin = Padding.Empty;
        Padding = Padding.Empty;
        Visible = false;                    // until there is more than one monitor to choose from

        _lockNote.Visible = false;
        _lockNote.Margin = new Padding(10, 7, 0, 0);
    }

    public void SetMonitors(IReadOnlyList<MonitorBounds> monitors)
    {
        // A null list is treated as empty, which hides the control.
        _monitors = monitors ?? Array.Empty<MonitorBounds>();
        Rebuild();
    }

    public void SetSelected(int monitorIndex, bool lockedByHost)
    {
        _selected = Normalize(monitorIndex);
        _locked = lockedByHost;
        UpdateVisualState();
    }

    /// <summary>
    /// With three monitors, 2 stays 2, while 3 or -5 become -1, the "All" entry.
    /// </summary>
    private int Normalize(int monitorIndex) =>
        monitorIndex >= 0 && monitorIndex < _monitors.Count ? monitorIndex : MonitorSelection.AllMonitorsIndex;

    private void Rebuild()
    {
        _updating = true;
        try
        {
            SuspendLayout();

            // Old buttons are disposed before the list is refilled, and Controls.Clear detaches the
            // lock note, which is reused.
            foreach (var tab in _tabs)
                tab.Dispose();
            _tabs.Clear();
            Controls.Clear();

            _tabs.Add(MakeTab(MonitorSelection.AllMonitorsIndex, "All"));
            for (var i = 0; i < _monitors.Count; i++)
            {
                var monitor = _monitors[i];
                // Captions are one-based while the Tag keeps the zero-based index, so monitor 0
                // reads "1 · " followed by its size label.
                var caption = $"{i + 1} · {monitor.SizeLabel}";
                if (monitor.IsPortrait)
                    caption += " ▮";
                _tabs.Add(MakeTab(i, caption));
            }

            Controls.AddRange(_tabs.ToArray());
            Controls.Add(_lockNote);
            ResumeLayout();
        }
        finally
        {
            _updating = false;
        }

        // Visibility is decided after the rebuild, so a single monitor leaves the control hidden.
        Visible = _monitors.Count > 1;
        UpdateVisualState();

        // The panel auto-sizes, so the parent is asked to lay out again to absorb any change in
        // width.
        if (Parent is not null)
            Parent.PerformLayout();
    }

    private Button MakeTab(int monitorIndex, string caption)
    {
        var tab = new Button
        {
            Text = caption,
            Font = Theme.Small,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.Flat,
            Padding = new Padding(9, 3, 9, 3),
            Margin = new Padding(0, 2, 4, 2),
            MinimumSize = new Size(0, 24),
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false,
            BackColor = Theme.SurfaceAlt,
            ForeColor = Theme.TextMuted,
            TabStop = false,
            Tag = monitorIndex,
        };
        tab.FlatAppearance.BorderSize = 0;
        tab.FlatAppearance.MouseOverBackColor = Theme.Border;
        tab.FlatAppearance.MouseDownBackColor = Theme.AccentHover;

        tab.Click += (_, _) =>
        {
            // A click is ignored during a rebuild, while the host holds the lock, and when the
            // current choice is clicked again.
            if (_updating || _locked)
                return;

            var index = (int)tab.Tag!;
            if (index != _selected)
                SelectionChanged?.Invoke(index);
        };

        return tab;
    }

    private void UpdateVisualState()
    {
        foreach (var tab in _tabs)
        {
            var isSelected = (int)tab.Tag! == _selected;
            tab.BackColor = isSelected ? Theme.Accent : Theme.SurfaceAlt;
            tab.ForeColor = isSelected ? Color.White : Theme.TextMuted;
            // Locking disables every tab, the selected one included.
            tab.Enabled = !_locked;
            tab.Cursor = _locked ? Cursors.Default : Cursors.Hand;
        }

        // The note stays hidden with one monitor, because the whole chooser is hidden then.
        _lockNote.Visible = _locked && _monitors.Count > 1;
        _lockNote.Text = "(locked by host)";
    }
}
