/*
 * The viewer's window: runs one ControllerSession, shows the remote screen in a RemoteView filling
 * the window, sends the view's input while control is allowed, picks the streamed monitor, and sends
 * files picked or dropped on the view. Closing it, or Disconnect, tells the host and ends the run;
 * the session ending on its own closes it.
 */
using DistantDesktop.Client;
using DistantDesktop.Core;

namespace DistantDesktop.UI;

public sealed class ViewerForm : Form
{
    private readonly ControllerSession _session;
    private readonly ConnectOptions _options;
    private readonly CancellationTokenSource _cts = new();
    private readonly RemoteView _view = new() { Dock = DockStyle.Fill, AllowDrop = true };
    private readonly MonitorTabs _monitors = new();
    private readonly Label _status = Theme.Label("Connecting...", Theme.Small, Theme.TextMuted);
    private readonly System.Windows.Forms.Timer _overlayTimer = new() { Interval = 1000 };
    private Task? _run;

    public ViewerForm(ControllerSession session, ConnectOptions options)
    {
        _session = session;
        _options = options;
        Text = "DistantDesktop - connecting...";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        ClientSize = new Size(1024, 700);
        _view.InputEnabled = false;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = Theme.Surface, Padding = new Padding(6) };
        bar.Controls.Add(_monitors);
        bar.Controls.Add(Theme.Button("Send file...", async (_, _) =>
            await UiHelpers.PickAndSendAsync(this, SendFileAsync, ShowError)));
        bar.Controls.Add(Theme.Button("Disconnect", (_, _) => Close()));
        bar.Controls.Add(_status);
        Controls.Add(_view);
        Controls.Add(bar);

        _view.Attach(session.Screen);
        _view.PointerMoved += session.SendMouseMove;
        _view.PointerButton += session.SendMouseButton;
        _view.PointerWheel += session.SendWheel;
        _view.KeyPressed += session.SendKey;
        _view.DragEnter += (_, e) => e.Effect = e.Data!.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        _view.DragDrop += async (_, e) =>
        {
            if (e.Data!.GetData(DataFormats.FileDrop) is string[] paths)
                await UiHelpers.SendAllAsync(paths, SendFileAsync, ShowError);
        };
        _monitors.SelectionChanged += session.SelectMonitor;
        _overlayTimer.Tick += (_, _) => UpdateOverlay();

        session.Connected += host => this.Post(() =>
        {
            Text = $"{host} - DistantDesktop{(_session.PeerVerified ? " (verified)" : " (not verified)")}";
            _status.Text = "Connected.";
            _view.InputEnabled = _session.ControlAllowed;
            _monitors.SetMonitors(_session.Monitors);
            _monitors.SetSelected(_session.SelectedMonitor, _session.MonitorLockedByHost);
            UpdateOverlay();
            _overlayTimer.Start();
            _view.Focus();
        });
        session.ControlPermissionChanged += allowed => this.Post(() =>
        {
            _view.InputEnabled = allowed;
            UpdateOverlay();
        });
        session.MonitorChanged += state => this.Post(() =>
        {
            _monitors.SetMonitors(state.Monitors);
            _monitors.SetSelected(state.MonitorIndex, state.LockedByHost);
        });
        session.StatusChanged += s => this.Post(() => _status.Text = s);
        session.Notification += s => this.Post(() => _status.Text = s);
        session.ErrorMessage += ShowError;
        session.TransferProgress += info => this.Post(() => _status.Text = UiHelpers.Describe(info));
        session.FileOfferReceived += offer => UiHelpers.ChooseFolderAsync(this, offer);
        session.Disconnected += _ => this.Post(Close);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _run = Task.Run(() => _session.RunAsync(_options, _cts.Token));
    }

    protected override async void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _overlayTimer.Dispose();
        _session.SendDisconnect();
        _cts.Cancel();
        try
        {
            if (_run is not null)
                await _run;
        }
        catch
        {
            // The run reports its own failures through the session's events.
        }
        await _session.DisposeAsync();
    }

    private Task SendFileAsync(string path) => _session.SendFileAsync(path, _cts.Token);

    private void ShowError(string message) => this.Post(() => _status.Text = message);

    private void UpdateOverlay()
    {
        _view.OverlayText = $"{_session.LatencyMs} ms" + (_session.ControlAllowed ? "" : " | view only");
        _view.Invalidate();
    }
}
