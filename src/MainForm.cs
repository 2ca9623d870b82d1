/*
 * The main window: the relay address, hosting (id, PIN and security code, status, input and monitor
 * choices, stream quality and scale, files) on the left, and connecting to a partner on the right.
 * Each change to a value shown is saved to settings.json at once.
 */
using DistantDesktop.Client;
using DistantDesktop.Core;
using DistantDesktop.Host;
using DistantDesktop.UI;

namespace DistantDesktop;

public sealed class MainForm : Form
{
    private readonly AppSettings _settings = AppSettings.Load();

    private readonly TextBox _relayAddress = Theme.TextBox("Relay address, host:port", 300);

    private readonly Button _hostButton = Theme.Button("Start hosting", primary: true);
    private readonly Label _sessionId = Theme.Label("--- --- ---", Theme.MonoBig);
    private readonly Label _pin = Theme.Label("PIN ------", Theme.MonoMid);
    private readonly Label _securityCode = Theme.Label("", Theme.MonoMid, Theme.TextMuted);
    private readonly Label _hostStatus = Theme.Label("Not hosting.", Theme.Body, Theme.TextMuted);
    private readonly CheckBox _allowInput;
    private readonly CheckBox _followController = Theme.CheckBox("Let the viewer switch monitors", true);
    private readonly MonitorTabs _hostMonitors = new();
    private readonly NumericUpDown _quality = Number(20, 95);
    private readonly NumericUpDown _scale = Number(30, 100);
    private readonly Button _hostSendFile = Theme.Button("Send file...");
    private readonly Label _hostNotice = Theme.Label("", Theme.Small, Theme.TextMuted);

    private readonly TextBox _partnerId = Theme.TextBox("Partner id");
    private readonly TextBox _partnerPin = Theme.TextBox("PIN");
    private readonly TextBox _partnerCode = Theme.TextBox("Security code");
    private readonly CheckBox _requestControl;
    private readonly Button _connectButton = Theme.Button("Connect", primary: true);
    private readonly Label _connectStatus = Theme.Label("", Theme.Body, Theme.TextMuted);

    private HostSession? _host;
    private CancellationTokenSource? _hostCts;
    private string? _connectError;

    public MainForm()
    {
        Text = "DistantDesktop";
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        ClientSize = new Size(820, 560);
        StartPosition = FormStartPosition.CenterScreen;

        _allowInput = Theme.CheckBox("Allow remote input", _settings.AllowRemoteInput);
        _requestControl = Theme.CheckBox("Request control", _settings.RequestControl);
        _relayAddress.Text = _settings.RelayAddress;
        _quality.Value = Math.Max(_quality.Minimum, Math.Min(_quality.Maximum, _settings.Quality));
        _scale.Value = Math.Max(_scale.Minimum, Math.Min(_scale.Maximum, _settings.ScalePercent));
        _hostSendFile.Enabled = false;

        var relayRow = Row(Theme.Label("Relay"), _relayAddress);
        relayRow.Dock = DockStyle.Top;
        relayRow.Padding = new Padding(16, 12, 16, 0);

        var hostColumn = Column(
            Theme.Label("Host this computer", Theme.Heading),
            _hostButton,
            Theme.Label("Session id", Theme.Small, Theme.TextMuted), _sessionId,
            _pin, _securityCode, _hostStatus,
            _allowInput, _followController, _hostMonitors,
            Row(Theme.Label("Quality"), _quality, Theme.Label("Scale %"), _scale),
            _hostSendFile, _hostNotice);
        var connectColumn = Column(
            Theme.Label("Connect to a partner", Theme.Heading),
            _partnerId, _partnerPin, _partnerCode, _requestControl, _connectButton, _connectStatus);

        var columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        columns.Controls.Add(hostColumn, 0, 0);
        columns.Controls.Add(connectColumn, 1, 0);
        Controls.Add(columns);
        Controls.Add(relayRow);

        _relayAddress.TextChanged += (_, _) => Save(() => _settings.RelayAddress = _relayAddress.Text.Trim());
        _allowInput.CheckedChanged += (_, _) =>
        {
            Save(() => _settings.AllowRemoteInput = _allowInput.Checked);
            if (_host is not null)
                _host.AllowRemoteInput = _allowInput.Checked;
        };
        _requestControl.CheckedChanged += (_, _) => Save(() => _settings.RequestControl = _requestControl.Checked);
        _quality.ValueChanged += (_, _) =>
        {
            Save(() => _settings.Quality = (int)_quality.Value);
            if (_host is not null)
                _host.Quality = (int)_quality.Value;
        };
        _scale.ValueChanged += (_, _) =>
        {
            Save(() => _settings.ScalePercent = (int)_scale.Value);
            if (_host is not null)
                _host.ScalePercent = (int)_scale.Value;
        };
        _followController.CheckedChanged += (_, _) =>
        {
            if (_host is not null)
                _host.FollowController = _followController.Checked;
        };
        _hostMonitors.SelectionChanged += index => _host?.SelectMonitor(index, false);
        _hostButton.Click += async (_, _) => await ToggleHostingAsync();
        _hostSendFile.Click += async (_, _) =>
        {
            if (_host is { } host)
                await UiHelpers.PickAndSendAsync(this, path => host.SendFileAsync(path, CancellationToken.None), ShowHostError);
        };
        _connectButton.Click += (_, _) => Connect();
        FormClosing += (_, _) => _hostCts?.Cancel();
    }

    private async Task ToggleHostingAsync()
    {
        if (_host is not null)
        {
            _hostCts?.Cancel();
            return;
        }

        HostSession host;
        try
        {
            host = new HostSession(_settings);
        }
        catch (Exception ex)
        {
            ShowHostError("Hosting could not start: " + ex.Message);
            return;
        }

        _host = host;
        _hostCts = new CancellationTokenSource();
        host.AllowRemoteInput = _allowInput.Checked;
        host.FollowController = _followController.Checked;
        host.StatusChanged += s => this.Post(() => ShowHostStatus(s, Theme.TextMuted));
        host.PartnerConnected += name => this.Post(() =>
        {
            ShowHostStatus("Connected: " + name, Theme.Success);
            _hostNotice.Text = "";
            _hostSendFile.Enabled = true;
        });
        host.PartnerDisconnected += name => this.Post(() =>
        {
            _hostNotice.Text = name + " disconnected.";
            _hostSendFile.Enabled = false;
        });
        host.ErrorMessage += ShowHostError;
        host.Notification += message => this.Post(() => _hostNotice.Text = message);
        host.TransferProgress += info => this.Post(() => _hostNotice.Text = UiHelpers.Describe(info));
        host.FileOfferReceived += offer => UiHelpers.ChooseFolderAsync(this, offer);
        host.MonitorChanged += state => this.Post(() => _hostMonitors.SetSelected(state.MonitorIndex, false));
        host.StartFailed += failure => this.Post(() =>
        {
            if (failure.RelayUnreachable)
            {
                ShowHostError(failure.Message);
                _relayAddress.Focus();
                _relayAddress.SelectAll();
            }
            else
            {
                ShowHostError("Hosting stopped: " + failure.Message);
            }
        });

        _sessionId.Text = host.SessionId;
        _pin.Text = "PIN " + host.Pin;
        _securityCode.Text = host.SecurityCode;
        _hostMonitors.SetMonitors(host.Monitors);
        _hostMonitors.SetSelected(host.SelectedMonitor, false);
        _hostButton.Text = "Stop hosting";

        try
        {
            await Task.Run(() => host.RunAsync(_hostCts.Token));
        }
        finally
        {
            await host.DisposeAsync();
            _host = null;
            _hostCts.Dispose();
            _hostCts = null;
            if (!IsDisposed)
            {
                _hostButton.Text = "Start hosting";
                _hostSendFile.Enabled = false;
                _sessionId.Text = "--- --- ---";
                _pin.Text = "PIN ------";
                _securityCode.Text = "";
                _hostMonitors.SetMonitors([]);
            }
        }
    }

    private void Connect()
    {
        _connectError = null;
        var options = new ConnectOptions(_relayAddress.Text.Trim(), _partnerId.Text, _partnerPin.Text, _partnerCode.Text, _requestControl.Checked);
        var session = new ControllerSession(_settings);
        session.StatusChanged += s => this.Post(() => ShowConnectStatus(s, Theme.TextMuted));
        session.ErrorMessage += e => this.Post(() =>
        {
            _connectError = e;
            ShowConnectStatus(e, Theme.Danger);
        });
        session.RelayUnreachable += e => this.Post(() =>
        {
            ShowConnectStatus(e, Theme.Danger);
            _relayAddress.Focus();
        });
        session.Disconnected += reason => this.Post(() =>
            ShowConnectStatus(_connectError is null ? reason : reason + " " + _connectError, _connectError is null ? Theme.TextMuted : Theme.Danger));

        var viewer = new ViewerForm(session, options);
        _connectButton.Enabled = false;
        viewer.FormClosed += (_, _) => _connectButton.Enabled = true;
        viewer.Show(this);
    }

    private void ShowHostStatus(string text, Color color)
    {
        _hostStatus.Text = text;
        _hostStatus.ForeColor = color;
    }

    private void ShowHostError(string message) => this.Post(() => ShowHostStatus(message, Theme.Danger));

    private void ShowConnectStatus(string text, Color color)
    {
        _connectStatus.Text = text;
        _connectStatus.ForeColor = color;
    }

    private void Save(Action change)
    {
        change();
        _settings.Save();
    }

    private static NumericUpDown Number(int min, int max) => new()
    {
        Minimum = min,
        Maximum = max,
        Width = 60,
        BackColor = Theme.SurfaceAlt,
        ForeColor = Theme.Text,
        BorderStyle = BorderStyle.FixedSingle,
    };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        row.Controls.AddRange(controls);
        return row;
    }

    private static FlowLayoutPanel Column(params Control[] controls)
    {
        var column = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Theme.Surface,
            Padding = new Padding(12),
        };
        column.Controls.AddRange(controls);
        return column;
    }
}
