/*
 * What net48 lacks and the Polyfill package leaves unfilled, so the sources keep the calls they
 * were written with: DPI mode, Environment.TickCount64, ObjectDisposedException.ThrowIf, the TLS
 * option bags with an SslStream that honours their certificate callback and cancellation, and
 * TextBox.PlaceholderText.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace DistantDesktop;

public enum HighDpiMode
{
    SystemAware,
}

public sealed class SslClientAuthenticationOptions
{
    public string? TargetHost { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
    public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }
}

public sealed class SslServerAuthenticationOptions
{
    public X509Certificate? ServerCertificate { get; set; }
    public bool ClientCertificateRequired { get; set; }
    public SslProtocols EnabledSslProtocols { get; set; }
    public X509RevocationMode CertificateRevocationCheckMode { get; set; }
}

/// <summary>
/// net48's SslStream takes the certificate callback only in its constructor; this one is built with
/// a callback that defers to the one the client options bring, so that one decides the handshake.
/// </summary>
public sealed class SslStream : System.Net.Security.SslStream
{
    private readonly CallbackHolder _holder;

    public SslStream(Stream innerStream, bool leaveInnerStreamOpen)
        : this(innerStream, leaveInnerStreamOpen, new CallbackHolder())
    {
    }

    private SslStream(Stream innerStream, bool leaveInnerStreamOpen, CallbackHolder holder)
        : base(innerStream, leaveInnerStreamOpen, holder.Validate)
    {
        _holder = holder;
    }

    public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken ct)
    {
        _holder.Callback = options.RemoteCertificateValidationCallback;
        return WithCancellation(AuthenticateAsClientAsync(options.TargetHost ?? "", null, options.EnabledSslProtocols,
            options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck), ct);
    }

    public Task AuthenticateAsServerAsync(SslServerAuthenticationOptions options, CancellationToken ct) =>
        WithCancellation(AuthenticateAsServerAsync(options.ServerCertificate, options.ClientCertificateRequired,
            options.EnabledSslProtocols, options.CertificateRevocationCheckMode != X509RevocationMode.NoCheck), ct);

    /// <summary>net48's read ignores the token once started: cancelling closes the stream, which ends it.</summary>
    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        var read = base.ReadAsync(buffer, offset, count, ct);
        await WithCancellation(read, ct).ConfigureAwait(false);
        return read.Result;
    }

    /// <summary>Neither the handshake nor a started read heeds a token on net48: cancelling closes the stream, which ends it.</summary>
    private async Task WithCancellation(Task operation, CancellationToken ct)
    {
        using (ct.Register(Dispose))
        {
            try
            {
                await operation.ConfigureAwait(false);
            }
            catch when (ct.IsCancellationRequested)
            {
                throw new OperationCanceledException(ct);
            }
        }
    }

    private sealed class CallbackHolder
    {
        public RemoteCertificateValidationCallback? Callback;

        // Without a callback of its own, a missing client certificate is no error (none is required).
        public bool Validate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors) =>
            Callback?.Invoke(sender, certificate, chain, errors)
            ?? (errors & ~SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.None;
    }
}

public static class FrameworkExtensions
{
    private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

    extension(Application)
    {
        /// <summary>net48 takes its DPI mode from the application manifest, so there is nothing to switch here.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition)
                throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    /// <summary>The hint is a muted label inside the box, shown while the box is empty and unfocused.</summary>
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var hint) ? hint.Text : "";
            set
            {
                var hint = Placeholders.GetValue(box, b =>
                {
                    var label = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(1, 1), Cursor = Cursors.IBeam };
                    label.Click += (_, _) => b.Focus();
                    void Update(object? sender, EventArgs e) => label.Visible = b.TextLength == 0 && !b.Focused;
                    b.TextChanged += Update;
                    b.GotFocus += Update;
                    b.LostFocus += Update;
                    b.Controls.Add(label);
                    return label;
                });
                hint.Text = value;
            }
        }
    }
}
