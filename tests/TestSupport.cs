/*
 * Shared helpers used by the agent tests; all tests run one after another because they share temp
 * files, ports and a spawned player process.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpotifyJukeboxAgent.Tests;

/// <summary>
/// Temporary runtime roots, generated WAV tones, the stand-in player and a WebSocket client.
/// </summary>
internal static class TestSupport
{
    /// <summary>
    /// Located once by walking up from the test binaries to the directory holding the solution
    /// file.
    /// </summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    public static string NewRuntimeRoot(params string[] paramsLines)
    {
        // A fresh GUID-named temp directory keeps each test's params.txt separate; params.txt is
        // written only when lines are given.
        var root = Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        if (paramsLines.Length > 0)
        {
            File.WriteAllLines(Path.Combine(root, "params.txt"), paramsLines);
        }

        return root;
    }

    public static float[] Sine(double frequency, double amplitude, double seconds, int sampleRate = 48000)
    {
        // Sample count is truncated: 2 s at 48000 Hz gives 96000 samples.
        var samples = new float[(int)(seconds * sampleRate)];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = (float)(amplitude * Math.Sin(2 * Math.PI * frequency * i / sampleRate));
        }

        return samples;
    }

    public static double RmsDb(ReadOnlySpan<float> samples)
    {
        double sum = 0;
        foreach (var sample in samples)
        {
            sum += sample * sample;
        }

        // Mean-square power in dB; a full sine of amplitude A has mean square A²/2, so it reads
        // about 3.01 dB below its peak in dBFS.
        return 10 * Math.Log10(sum / samples.Length);
    }

    /// <summary>
    /// A 48 kHz stereo 16-bit WAV file of a 1 kHz tone at the given peak level.
    /// </summary>
    public static string WriteToneWav(string directory, double peakDbfs)
    {
        // Peak dBFS converts to linear amplitude, e.g. −6 dBFS gives about 0.501, over a 2 s tone.
        var tone = Sine(1000, Math.Pow(10, peakDbfs / 20), 2);
        var path = Path.Combine(directory, "tone.wav");
        using var writer = new BinaryWriter(File.Create(path));
        // Four bytes per frame: two channels of 16-bit samples.
        var dataBytes = tone.Length * 4;
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // RIFF size counts everything after this field: the 36 header bytes plus the data.
        writer.Write(36 + dataBytes);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        // PCM format chunk: size 16, format 1, 2 channels, 48000 Hz, 192000 bytes per second,
        // 4-byte frames, 16 bits.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(48000);
        writer.Write(48000 * 4);
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataBytes);
        foreach (var sample in tone)
        {
            var value = (short)Math.Round(sample * 32767);
            writer.Write(value);
            // Each sample is written twice, so left and right are identical.
            writer.Write(value);
        }

        return path;
    }

    /// <summary>
    /// Starts the stand-in music player on a WAV file; dispose the result to end it.
    /// </summary>
    public static Process StartPlayer(string wavPath)
    {
        var player = Process.Start(new ProcessStartInfo(Path.Combine(RepoRoot, "stubs", "build", "Spotify"), wavPath) { UseShellExecute = false })!;
        // Gives the player time to start before the test begins measuring it.
        Thread.Sleep(300);
        return player;
    }

    public static void EndPlayer(Process player)
    {
        if (!player.HasExited)
        {
            player.Kill();
        }

        // Waiting after Kill ensures the process is gone before its handle is released.
        player.WaitForExit();
        player.Dispose();
    }

    public static async Task<string> ExchangeAsync(ClientWebSocket socket, string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        var buffer = new byte[65536];
        // One receive with a 10 s cancellation; only the bytes that call delivered are decoded.
        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(10000).Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    public static async Task<ClientWebSocket> ConnectAsync(string uri)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(uri), new CancellationTokenSource(10000).Token);
        return socket;
    }

    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var clock = Stopwatch.StartNew();
        // The condition is always checked once before any timeout; polling then repeats every 20
        // ms and returns false once more than the timeout has passed.
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }

            Thread.Sleep(20);
        }

        return true;
    }

    private static string FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "SpotifyJukeboxAgent.slnx")))
        {
            directory = directory.Parent;
        }

        return directory?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }
}
