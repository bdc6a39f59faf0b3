using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace SpotifyJukeboxAgent.Audio;

/// <summary>
/// Sets the volume of the music player's audio sessions on the default render device, and puts
/// back the volume they had before.
/// </summary>
public sealed class SpotifyVolumeController
{
    private readonly object _gate = new();
    private readonly Dictionary<int, float> _savedVolumes = new();

    /// <summary>
    /// Level is 0..1; returns false when no session of the player was set.
    /// </summary>
    public bool TrySetVolume(float level)
    {
        lock (_gate)
        {
            var count = ForEachPlayerSession((processId, volume) =>
            {
                if (!_savedVolumes.ContainsKey(processId))
                {
                    _savedVolumes[processId] = volume.Volume;
                }

                volume.Volume = level;
            });
            Console.WriteLine($"[Volume] {count} session(s) of {WasapiLoopbackCaptureService.PlayerProcessName} set to {level * 100f:F0}%.");
            return count > 0;
        }
    }

    public void Restore()
    {
        lock (_gate)
        {
            if (_savedVolumes.Count == 0)
            {
                return;
            }

            var count = ForEachPlayerSession((processId, volume) =>
            {
                if (_savedVolumes.TryGetValue(processId, out var saved))
                {
                    volume.Volume = saved;
                }
            });
            _savedVolumes.Clear();
            Console.WriteLine($"[Volume] {count} session(s) of {WasapiLoopbackCaptureService.PlayerProcessName} restored.");
        }
    }

    private static int ForEachPlayerSession(Action<int, SimpleAudioVolume> action)
    {
        try
        {
            var playerIds = new HashSet<int>();
            foreach (var process in Process.GetProcessesByName(WasapiLoopbackCaptureService.PlayerProcessName))
            {
                playerIds.Add(process.Id);
                process.Dispose();
            }

            if (playerIds.Count == 0)
            {
                return 0;
            }

            var count = 0;
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                var processId = (int)session.GetProcessID;
                if (playerIds.Contains(processId) && session.SimpleAudioVolume is { } volume)
                {
                    action(processId, volume);
                    count++;
                }
            }

            return count;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Volume] Audio sessions unavailable: " + ex.Message);
            return 0;
        }
    }
}
