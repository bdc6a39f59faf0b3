/*
 * Checks whether a relay host can be reached before it is used. Probe runs a WebSocket handshake
 * against the signaling port under a timeout and then closes it. It then resolves the host and
 * connects a UDP socket to the relay port. Each outcome and its error text go into a
 * RelayProbeResult, and nothing is thrown. The two checks are independent, so a failed WebSocket
 * check still lets the UDP check run. LogResult turns the record into one console line, plus a
 * firewall hint when the WebSocket side failed.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace SpotifyJukeboxAgent.Network;

/// <summary>
/// Outcome of a reachability preflight for a relay.
/// </summary>
public readonly record struct RelayProbeResult(
    string Host,
    int TcpWsPort,
    int UdpRelayPort,
    bool WebSocketReachable,
    bool UdpResolvable,
    string? WebSocketError,
    string? UdpError);

public static class RelayConnectivityChecker
{
    /// <summary>
    /// Probes the relay's TCP signaling port with a real (immediately closed) WebSocket handshake
    /// and the UDP relay port for DNS resolution. Never throws; every failure is captured in the
    /// returned record.
    /// </summary>
    public static RelayProbeResult Probe(string host, int webSocketPort, int udpRelayPort, TimeSpan? tcpTimeout = null)
    {
        // The default is 3 seconds. The same token limits both the connect and the close, so a
        // slow connect leaves less time for the close.
        var timeout = tcpTimeout ?? TimeSpan.FromSeconds(3);
        var webSocketReachable = false;
        string? webSocketError = null;
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            using var websocket = new ClientWebSocket();
            // Setting the interval to zero turns off keep-alive pings, since this socket only
            // lives long enough to connect and close.
            websocket.Options.KeepAliveInterval = TimeSpan.Zero;
            // Blocking on the task keeps Probe synchronous. When the timeout expires, the token
            // cancels the handshake, and the cancellation is caught below as
            // OperationCanceledException.
            websocket.ConnectAsync(new Uri($"ws://{host}:{webSocketPort}/"), cts.Token).GetAwaiter().GetResult();
            webSocketReachable = websocket.State == WebSocketState.Open;
            if (!webSocketReachable)
            {
                webSocketError = $"websocket state after connect: {websocket.State}";
            }
            else
            {
                try
                {
                    websocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "preflight", cts.Token)
                        .GetAwaiter().GetResult();
                }
                catch
                {
                    // Best-effort close; the connection already succeeded.
                }
            }
        }
        catch (OperationCanceledException)
        {
            // With the default timeout, this reads "timeout after 3000ms".
            webSocketError = $"timeout after {timeout.TotalMilliseconds:F0}ms";
        }
        catch (WebSocketException ex)
        {
            webSocketError = $"{ex.WebSocketErrorCode}: {ex.Message}";
        }
        catch (SocketException ex)
        {
            webSocketError = $"{ex.SocketErrorCode}: {ex.Message}";
        }
        catch (Exception ex)
        {
            webSocketError = ex.Message;
        }

        var udpResolvable = false;
        string? udpError = null;
        try
        {
            // An IP literal is used as it is, with no DNS lookup.
            var addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : Dns.GetHostAddresses(host);
            if (addresses.Length == 0)
            {
                // An empty address list is reported the same way as a failed lookup.
                throw new SocketException((int)SocketError.HostNotFound);
            }

            // An IPv4 address is preferred, and the first address is used only if there is none.
            var target = Array.Find(addresses, ip => ip.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
            using var udp = new UdpClient();
            // Connecting a UDP socket sends no packet; it only sets the default remote endpoint.
            // Success therefore shows that the address resolved and a local socket could be bound,
            // not that the relay answers.
            udp.Connect(new IPEndPoint(target, udpRelayPort));
            udpResolvable = true;
        }
        catch (SocketException ex)
        {
            udpError = $"{ex.SocketErrorCode}: {ex.Message}";
        }
        catch (Exception ex)
        {
            udpError = ex.Message;
        }

        return new RelayProbeResult(host, webSocketPort, udpRelayPort, webSocketReachable, udpResolvable, webSocketError, udpError);
    }

    public static void LogResult(RelayProbeResult result)
    {
        var wsLine = result.WebSocketReachable
            ? $"WS {result.Host}:{result.TcpWsPort} OK"
            : $"WS {result.Host}:{result.TcpWsPort} UNREACHABLE ({result.WebSocketError})";
        var udpLine = result.UdpResolvable
            ? $"UDP {result.Host}:{result.UdpRelayPort} host resolved"
            : $"UDP {result.Host}:{result.UdpRelayPort} DNS/bind FAILED ({result.UdpError})";
        Console.WriteLine($"[Relay/Preflight] {wsLine} | {udpLine}");
        // Only a WebSocket failure gets a remedy line; a UDP failure is reported only in the
        // status line above.
        if (!result.WebSocketReachable)
        {
            Console.WriteLine($"[Relay/Preflight] !!! The Minecraft mod WILL fail to register with the relay: open the TCP signaling port on the VPS (e.g. `sudo ufw allow {result.TcpWsPort}/tcp` and make sure any cloud firewall rule is in place).");
        }
    }
}
