// Stand-in for the Fleck WebSocket server library (not served by the package registry here):
// only the members the agent and the relay stand-in call. It listens on the location's address
// and port, answers the HTTP upgrade handshake, and hands the framing to the served
// System.Net.WebSockets.WebSocketProtocol package.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck;

public enum LogLevel
{
    Debug,
    Info,
    Warn,
    Error
}

public static class FleckLog
{
    public static LogLevel Level { get; set; } = LogLevel.Info;

    internal static void Write(LogLevel level, string message)
    {
        if (level >= Level)
            Console.WriteLine("[Fleck] " + message);
    }
}

public interface IWebSocketConnectionInfo
{
    string ClientIpAddress { get; }
}

public interface IWebSocketConnection
{
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<string> OnMessage { get; set; }
    IWebSocketConnectionInfo ConnectionInfo { get; }
    Task Send(string message);
}

public sealed class WebSocketServer : IDisposable
{
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<TcpClient, byte> _clients = new();
    private volatile bool _disposed;

    public WebSocketServer(string location)
    {
        var uri = new Uri(location);
        _listener = new TcpListener(IPAddress.Parse(uri.Host), uri.Port);
    }

    public void Start(Action<IWebSocketConnection> config)
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (!_disposed)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_disposed)
                {
                    return;
                }
                catch (Exception ex)
                {
                    FleckLog.Write(LogLevel.Warn, "accept failed: " + ex.Message);
                    continue;
                }

                _ = Task.Run(() => ServeAsync(client, config));
            }
        });
    }

    private async Task ServeAsync(TcpClient client, Action<IWebSocketConnection> config)
    {
        _clients.TryAdd(client, 0);
        Connection? connection = null;
        try
        {
            var stream = client.GetStream();
            var key = ReadHandshakeKey(stream);
            if (key is null)
            {
                var refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n");
                stream.Write(refusal, 0, refusal.Length);
                return;
            }

            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
            }

            var response = Encoding.ASCII.GetBytes(
                "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);

            var socket = WebSocketProtocol.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.Zero);
            var address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            connection = new Connection(socket, address);
            config(connection);
            connection.OnOpen();
            await connection.ReceiveLoopAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (!_disposed)
        {
            // Errors end the connection with only this log line and OnClose; Fleck also reports
            // them through OnError, which this stub's interface lacks.
            FleckLog.Write(LogLevel.Info, "connection ended: " + ex.Message);
        }
        catch (Exception)
        {
        }
        finally
        {
            _clients.TryRemove(client, out _);
            client.Close();
            connection?.OnClose();
        }
    }

    /// <summary>
    /// Reads the request head up to the blank line; null when it is not a WebSocket upgrade.
    /// </summary>
    private static string? ReadHandshakeKey(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            var next = stream.ReadByte();
            if (next < 0 || head.Length > 16384)
                return null;
            head.Append((char)next);
        }

        foreach (var line in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                return line.Substring(colon + 1).Trim();
        }

        return null;
    }

    public void Dispose()
    {
        _disposed = true;
        _listener.Stop();
        foreach (var client in _clients.Keys)
            client.Close();
    }

    private sealed class Connection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public Connection(WebSocket socket, string clientIpAddress)
        {
            _socket = socket;
            ClientIpAddress = clientIpAddress;
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = _ => { };
        public IWebSocketConnectionInfo ConnectionInfo => this;
        public string ClientIpAddress { get; }

        /// <summary>
        /// On a connection that is not open, this stub throws InvalidOperationException at once;
        /// Fleck instead logs a warning and returns a faulted task carrying
        /// ConnectionNotAvailableException.
        /// </summary>
        public Task Send(string message)
        {
            if (_socket.State != WebSocketState.Open)
                throw new InvalidOperationException("The WebSocket connection is closed.");

            return SendAsync(Encoding.UTF8.GetBytes(message));
        }

        private async Task SendAsync(byte[] payload)
        {
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task ReceiveLoopAsync()
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (_socket.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                    return;
                }

                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;

                // Binary messages are dropped here; Fleck passes them to OnBinary, which this
                // interface lacks.
                if (result.MessageType == WebSocketMessageType.Text)
                    OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
            }
        }
    }
}
