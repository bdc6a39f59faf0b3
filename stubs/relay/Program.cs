// Stand-in for the relay server (a game's server, not available here), on this machine:
// - WebSocket on 127.0.0.1:8082: accepts the handshake (what the agent's preflight checks) and
//   answers client_update_info with the SHA-256 of the client build file named on the command
//   line; any other action gets {"status":"error","message":"unknown action: <action>"}.
// - UDP on 127.0.0.1:24444: prints one line a second per player UUID with the audio datagrams
//   received, their format byte, and the keep-alives (a bare 16-byte UUID).
// Usage: mono relay.exe <client build file>
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Fleck;

internal static class Program
{
    private sealed class Traffic
    {
        public int Audio;
        public int KeepAlives;
        public int FormatByte = -1;
    }

    private static void Main(string[] args)
    {
        var clientBuildFile = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
        using var server = new WebSocketServer("ws://127.0.0.1:8082");
        server.Start(socket => socket.OnMessage = message => socket.Send(Answer(message, clientBuildFile)));
        Console.WriteLine("[Relay] WebSocket on ws://127.0.0.1:8082, client build: " + (clientBuildFile ?? "(none)"));

        var traffic = new ConcurrentDictionary<string, Traffic>();
        using var timer = new Timer(_ => PrintTraffic(traffic), null, 1000, 1000);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 24444));
        Console.WriteLine("[Relay] UDP on 127.0.0.1:24444");
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            var datagram = udp.Receive(ref from);
            if (datagram.Length < 16)
                continue;

            var counters = traffic.GetOrAdd(FormatUuid(datagram), _ => new Traffic());
            if (datagram.Length == 16)
            {
                Interlocked.Increment(ref counters.KeepAlives);
            }
            else
            {
                counters.FormatByte = datagram[16];
                Interlocked.Increment(ref counters.Audio);
            }
        }
    }

    private static string Answer(string message, string? clientBuildFile)
    {
        string action;
        string? currentHash;
        try
        {
            using var request = JsonDocument.Parse(message);
            action = request.RootElement.TryGetProperty("action", out var a) ? a.GetString() ?? string.Empty : string.Empty;
            currentHash = request.RootElement.TryGetProperty("current_exe_hash", out var h) ? h.GetString() : null;
        }
        catch (JsonException)
        {
            return JsonSerializer.Serialize(new { status = "error", message = "invalid json" });
        }

        if (action != "client_update_info")
            return JsonSerializer.Serialize(new { status = "error", message = "unknown action: " + action });

        if (clientBuildFile is null || !File.Exists(clientBuildFile))
            return JsonSerializer.Serialize(new { action, status = "error", message = "no client build on the relay" });

        string relayHash;
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(clientBuildFile))
        {
            relayHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        var updateAvailable = !string.Equals(relayHash, currentHash, StringComparison.OrdinalIgnoreCase);
        return JsonSerializer.Serialize(new { action, status = "ok", update_available = updateAvailable, relay_exe_hash = relayHash });
    }

    /// <summary>
    /// The header is the UUID in network byte order, which is the order its text form is written in.
    /// </summary>
    private static string FormatUuid(byte[] datagram)
    {
        var hex = BitConverter.ToString(datagram, 0, 16).Replace("-", string.Empty).ToLowerInvariant();
        return $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20)}";
    }

    private static void PrintTraffic(ConcurrentDictionary<string, Traffic> traffic)
    {
        foreach (var pair in traffic)
        {
            var audio = Interlocked.Exchange(ref pair.Value.Audio, 0);
            var keepAlives = Interlocked.Exchange(ref pair.Value.KeepAlives, 0);
            if (audio > 0 || keepAlives > 0)
                Console.WriteLine($"[Relay] uuid={pair.Key} audio={audio}/s format={pair.Value.FormatByte} keepalive={keepAlives}");
        }
    }
}
