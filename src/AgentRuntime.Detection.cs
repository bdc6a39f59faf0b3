using System.Diagnostics;

namespace SpotifyJukeboxAgent;

public sealed partial class AgentRuntime
{
    private static readonly TimeSpan SpotifyDetectionCacheDuration = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Whether a music player process runs, looked up at most once per cache period since the
    /// window asks on every refresh.
    /// </summary>
    private bool GetSpotifyDetectedCached()
    {
        lock (_stateGate)
        {
            if (DateTime.UtcNow < _spotifyCacheUntilUtc)
            {
                return _spotifyDetectedCache;
            }
        }

        var processes = Process.GetProcessesByName(Audio.WasapiLoopbackCaptureService.PlayerProcessName);
        var detected = processes.Length > 0;
        foreach (var process in processes)
        {
            process.Dispose();
        }

        lock (_stateGate)
        {
            _spotifyDetectedCache = detected;
            _spotifyCacheUntilUtc = DateTime.UtcNow + SpotifyDetectionCacheDuration;
        }

        return detected;
    }
}
