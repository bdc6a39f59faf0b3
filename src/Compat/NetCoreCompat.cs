using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;

namespace SpotifyJukeboxAgent;

/// <summary>
/// The .NET Core members the agent calls that .NET Framework 4.8 lacks, filled in as extension
/// members so the calling code reads the same on both.
/// </summary>
internal static class NetCoreCompat
{
    extension(Math)
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
    }

    extension(Environment)
    {
        /// <summary>
        /// The running program's own executable; under Mono the process binary is the runtime,
        /// so the entry assembly is asked first.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } path
            ? path
            : Process.GetCurrentProcess().MainModule?.FileName;
    }

    extension(Uri)
    {
        public static string UriSchemeWs => "ws";
    }

    extension(Guid guid)
    {
        /// <summary>
        /// Big-endian order puts the first three fields in network byte order (RFC 4122).
        /// </summary>
        public byte[] ToByteArray(bool bigEndian)
        {
            var bytes = guid.ToByteArray();
            if (bigEndian)
            {
                Array.Reverse(bytes, 0, 4);
                Array.Reverse(bytes, 4, 2);
                Array.Reverse(bytes, 6, 2);
            }

            return bytes;
        }
    }

    extension(string text)
    {
        public bool StartsWith(char value) => text.Length > 0 && text[0] == value;

        public string[] Split(char separator, StringSplitOptions options) => text.Split(new[] { separator }, options);

        public bool Contains(string value, StringComparison comparison) => text.IndexOf(value, comparison) >= 0;
    }

    extension<TKey, TValue>(KeyValuePair<TKey, TValue> pair)
    {
        public void Deconstruct(out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }

    extension(WebSocket socket)
    {
        public Task SendAsync(byte[] buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
            => socket.SendAsync(new ArraySegment<byte>(buffer), messageType, endOfMessage, cancellationToken);

        public Task<WebSocketReceiveResult> ReceiveAsync(byte[] buffer, CancellationToken cancellationToken)
            => socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
    }
}
