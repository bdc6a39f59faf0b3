/*
 * Streams audio packets over UDP to a configured relay, prefixing each packet with the player UUID
 * as 16 big-endian bytes and one format byte. Open re-creates the socket and two timers. One timer
 * sends header-only keepalives every five seconds, and the other logs and resets the packet and
 * byte counters each second. Close tears all of this down, and Open can be called again
 * afterwards. Socket, header and format state is guarded by _gate, while the counters use
 * Interlocked.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Timer = System.Threading.Timer;

namespace SpotifyJukeboxAgent.Network;

public sealed class UdpStreamer : IUdpStreamer, IDisposable
{
    public const string DefaultRelayHost = "relay.example";
    public const int DefaultRelayPort = 24444;

    private readonly object _gate = new();
    private readonly string _relayHost;
    private readonly int _relayPort;
    /// <summary>
    /// Until Open runs, the header is the all-zero UUID in its 16-byte form.
    /// </summary>
    private byte[] _uuidHeader = Guid.Empty.ToByteArray(bigEndian: true);
    private string _uuidText = Guid.Empty.ToString();
    private UdpClient? _client;
    /// <summary>
    /// These counters include keepalives and are reset by LogMetrics each second.
    /// </summary>
    private long _packetCounter;
    private long _byteCounter;
    private Timer? _metricsTimer;
    private Timer? _keepAliveTimer;
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(5);

    public const byte LegacyFormat = 0;
    public const byte MonoFormat = 1;
    public const byte StereoFormat = 2;

    public UdpStreamer()
        : this(DefaultRelayHost, DefaultRelayPort)
    {
    }

    public UdpStreamer(string relayHost, int relayPort)
    {
        if (string.IsNullOrWhiteSpace(relayHost))
            throw new ArgumentException("relayHost is required", nameof(relayHost));

        if (relayPort <= 0 || relayPort > 65535)
            throw new ArgumentOutOfRangeException(nameof(relayPort));

        _relayHost = relayHost;
        _relayPort = relayPort;
    }

    public bool IsOpen { get; private set; }

    public IPEndPoint? Target { get; private set; }

    private byte _audioFormatByte = MonoFormat;

    public void SetAudioFormatByte(byte formatByte)
    {
        lock (_gate)
        {
            // Any unrecognized value falls back to MonoFormat, so 7 becomes 1.
            _audioFormatByte = formatByte is LegacyFormat or MonoFormat or StereoFormat ? formatByte : MonoFormat;
        }
    }

    public void Open(string targetIp, int targetPort, string playerUuid)
    {
        // A blank UUID becomes Guid.Empty. A malformed one makes Guid.Parse throw before the lock,
        // which leaves any current stream untouched.
        var parsedUuid = Guid.Parse(string.IsNullOrWhiteSpace(playerUuid) ? Guid.Empty.ToString() : playerUuid.Trim());
        var headerBytes = parsedUuid.ToByteArray(bigEndian: true);

        lock (_gate)
        {
            // Close takes _gate again. Monitor locks are re-entrant, so this nested call does not
            // block.
            Close();

            // The target arguments are only compared for this log line. The socket always connects
            // to the configured relay.
            if (!string.Equals(targetIp, _relayHost, StringComparison.OrdinalIgnoreCase) || targetPort != _relayPort)
            {
                Console.WriteLine($"[UDP] Destination override: {targetIp}:{targetPort} -> {_relayHost}:{_relayPort}");
            }

            // If resolution throws here, Close has already run, so the streamer is left closed
            // with IsOpen false.
            Target = ResolveRelayTarget();
            _client = new UdpClient();
            _client.Connect(Target);
            IsOpen = true;
            _uuidHeader = headerBytes;
            _uuidText = parsedUuid.ToString();
            Interlocked.Exchange(ref _packetCounter, 0);
            Interlocked.Exchange(ref _byteCounter, 0);
            _metricsTimer = new Timer(
                LogMetrics,
                state: null,
                dueTime: TimeSpan.FromSeconds(1),
                period: TimeSpan.FromSeconds(1));
            _keepAliveTimer = new Timer(
                SendKeepAlive,
                state: null,
                dueTime: KeepAliveInterval,
                period: KeepAliveInterval);

            Console.WriteLine($"[UDP] streaming to {Target} (uuid={_uuidText})");
        }
    }

    public void Send(ReadOnlyMemory<byte> packet)
    {
        // This unlocked check is a fast exit. The state is checked again under the lock before the
        // send.
        if (!IsOpen || _client is null || packet.IsEmpty)
        {
            return;
        }

        try
        {
            byte audioFormat;
            lock (_gate)
            {
                audioFormat = _audioFormatByte;
            }

            // For example, a 100-byte packet becomes 117 bytes: 16 UUID bytes, one format byte at
            // index 16, then the audio.
            var payload = new byte[_uuidHeader.Length + 1 + packet.Length];
            Buffer.BlockCopy(_uuidHeader, 0, payload, 0, _uuidHeader.Length);
            payload[_uuidHeader.Length] = audioFormat;
            packet.Span.CopyTo(payload.AsSpan(_uuidHeader.Length + 1));

            int sent;
            lock (_gate)
            {
                if (!IsOpen || _client is null)
                {
                    return;
                }

                sent = _client.Send(payload, payload.Length);
            }

            // The counters record the bytes actually sent, header included.
            Interlocked.Increment(ref _packetCounter);
            Interlocked.Add(ref _byteCounter, sent);
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Close()
    {
        lock (_gate)
        {
            _metricsTimer?.Dispose();
            _metricsTimer = null;

            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;

            if (_client is not null)
            {
                // Errors from closing are swallowed, so teardown continues and the client is still
                // disposed and nulled.
                try
                {
                    _client.Close();
                }
                catch
                {
                }

                _client.Dispose();
                _client = null;
            }

            Target = null;
            IsOpen = false;
        }
    }

    /// <summary>
    /// A keepalive is the 16-byte UUID header alone, with no format byte and no audio.
    /// </summary>
    private void SendKeepAlive(object? state)
    {
        try
        {
            int sent;
            lock (_gate)
            {
                if (!IsOpen || _client is null)
                {
                    return;
                }

                sent = _client.Send(_uuidHeader, _uuidHeader.Length);
            }

            Interlocked.Increment(ref _packetCounter);
            Interlocked.Add(ref _byteCounter, sent);
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// A literal IP address is used as is. Otherwise DNS is queried, the first IPv4 result is
    /// preferred and the first of any family is the fallback. An empty result throws HostNotFound.
    /// </summary>
    private IPEndPoint ResolveRelayTarget()
    {
        if (IPAddress.TryParse(_relayHost, out var literalAddress))
        {
            return new IPEndPoint(literalAddress, _relayPort);
        }

        var addresses = Dns.GetHostAddresses(_relayHost);
        var selected = addresses.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)
            ?? addresses.FirstOrDefault();
        if (selected is null)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }

        return new IPEndPoint(selected, _relayPort);
    }

    private void LogMetrics(object? state)
    {
        // Exchange reads and zeroes each counter in one step, and with a one-second period the
        // values are per second. For example, 50 packets of 117 bytes give 5850 bytes, 46800 bits
        // and 46.8 kbps.
        var packets = Interlocked.Exchange(ref _packetCounter, 0);
        var bits = Interlocked.Exchange(ref _byteCounter, 0) * 8d;
        var kbps = bits / 1000d;
        Console.WriteLine($"[UDP] {packets} pkt/s | {kbps:F1} kbps");
    }

    public void Dispose()
    {
        Close();
    }
}
