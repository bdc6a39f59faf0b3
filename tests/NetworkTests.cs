/*
 * Exercises the agent's network pieces against real loopback sockets: the UDP audio streamer's
 * datagram layout and keepalive, the relay update check against a local WebSocket server, the
 * connectivity probe on a host that cannot resolve, and the log writer that mirrors console text
 * into a line buffer.
 */
using System.Net;
using System.Net.Sockets;
using Fleck;
using SpotifyJukeboxAgent.Configuration;
using SpotifyJukeboxAgent.Network;
using SpotifyJukeboxAgent.Ui;
using SpotifyJukeboxAgent.Updates;

namespace SpotifyJukeboxAgent.Tests;

public class NetworkTests
{
    /// <summary>
    /// Binding to port 0 makes the OS pick a free port, which is read back and released so a server
    /// under test can claim it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void UdpDatagramsCarryTheUuidHeaderAndFormatByte()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Eight seconds is enough to see the 5 s keepalive.
        receiver.Client.ReceiveTimeout = 8000;
        var port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
        using var streamer = new UdpStreamer("127.0.0.1", port);
        var from = new IPEndPoint(IPAddress.Any, 0);
        byte[] header = [0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff];

        Assert.Throws<FormatException>(() => streamer.Open("127.0.0.1", port, "not-a-uuid"));
        Assert.False(streamer.IsOpen);

        // The datagram still reaches the receiver bound at construction, so this test relies on
        // sends going to that endpoint even though Open names another host and port.
        streamer.Open("relay.example", 1, "00112233-4455-6677-8899-aabbccddeeff");
        streamer.Send(new byte[] { 9, 8, 7 });
        // Layout is the 16 UUID bytes, then one format byte, then the payload unchanged.
        Assert.Equal([.. header, UdpStreamer.MonoFormat, 9, 8, 7], receiver.Receive(ref from));
        streamer.SetAudioFormatByte(UdpStreamer.StereoFormat);
        streamer.Send(new byte[] { 1 });
        // Index 16 is the format byte, just past the 16-byte header.
        Assert.Equal(UdpStreamer.StereoFormat, receiver.Receive(ref from)[16]);
        // An unrecognised format value falls back to mono, as the next assertion shows.
        streamer.SetAudioFormatByte(42);
        streamer.Send(new byte[] { 1 });
        Assert.Equal(UdpStreamer.MonoFormat, receiver.Receive(ref from)[16]);

        // With nothing to send, a bare UUID keeps the relay's mapping alive every 5 s.
        Assert.Equal(header, receiver.Receive(ref from));

        streamer.Close();
        streamer.Send(new byte[] { 1 });
        // After Close nothing is sent, so a short receive timeout must expire with a
        // SocketException.
        receiver.Client.ReceiveTimeout = 300;
        Assert.Throws<SocketException>(() => receiver.Receive(ref from));
    }

    [Fact]
    public async Task UpdateCheckReportsRelayRefusals()
    {
        var port = FreePort();
        // The server's handler reads this captured variable on every message, so reassigning it
        // changes the reply for the next check.
        string answer = "";
        using var relay = new WebSocketServer($"ws://127.0.0.1:{port}");
        relay.Start(socket => socket.OnMessage = _ => socket.Send(answer));
        // The explicit WebSocket URL is the one reached, so the host argument plays no part in
        // this check.
        var checker = new RelayUpdateChecker(new UpdateSettings { RelayUpdateWsUrl = $"ws://127.0.0.1:{port}/" }, "ignored");

        answer = "{\"action\":\"client_update_info\",\"status\":\"error\",\"message\":\"build missing\"}";
        var refused = await checker.CheckAsync();
        Assert.False(refused.Success);
        Assert.Equal("build missing", refused.Message);

        answer = "{\"status\":\"error\",\"message\":\"unknown action: client_update_info\"}";
        Assert.Equal("Le pelrelor_relay distant ne supporte pas encore l'action client_update_info.", (await checker.CheckAsync()).Message);

        // A disabled check returns its message without opening any connection.
        var disabled = new RelayUpdateChecker(new UpdateSettings { Enabled = false }, "relay.example");
        Assert.Equal("La verification de mise a jour est desactivee.", (await disabled.CheckAsync()).Message);

        // A fresh free port has no listener, so the connection fails and the message carries the
        // failure after a fixed prefix.
        var unreachable = new RelayUpdateChecker(new UpdateSettings(), $"127.0.0.1:{FreePort()}");
        Assert.StartsWith("Verification MAJ via relais impossible: ", (await unreachable.CheckAsync()).Message);
    }

    [Fact]
    public void PreflightReportsUnresolvableHosts()
    {
        // The .invalid top-level domain is reserved and never resolves, so both the WebSocket and
        // UDP sides must fail.
        var probe = RelayConnectivityChecker.Probe("no-such-relay.invalid", 8082, 24444, TimeSpan.FromSeconds(2));
        Assert.False(probe.WebSocketReachable);
        Assert.False(probe.UdpResolvable);
        Assert.NotNull(probe.UdpError);
    }

    [Fact]
    public void LogWriterSplitsConsoleTextIntoLines()
    {
        var buffer = new AgentLogBuffer();
        var inner = new StringWriter();
        var writer = new AgentLogTextWriter(inner, buffer);

        // Complete lines go to the buffer at each CRLF or LF; trailing text waits for more.
        writer.Write("first\r\nsec");
        writer.Write('o');
        // The pending "seco" is committed as its own entry before "third", though the inner writer
        // sees "secothird" on one line.
        writer.WriteLine("third");
        writer.Write("partial");
        // Flush commits the pending "partial" as a line even without a newline.
        writer.Flush();
        writer.Write("next\n");

        Assert.Equal(["first", "seco", "third", "partial", "next"], buffer.Snapshot());
        // The inner writer receives every character unchanged, line endings included.
        Assert.Equal("first\r\nsecothird" + Environment.NewLine + "partialnext\n", inner.ToString());
    }
}
