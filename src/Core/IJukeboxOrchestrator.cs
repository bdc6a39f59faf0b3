/*
 * Contract for starting and stopping streaming to an IP and port, applying, saving and summarizing
 * runtime audio settings, and raising track metadata.
 */
using SpotifyJukeboxAgent.Configuration;
using SpotifyJukeboxAgent.Media;

namespace SpotifyJukeboxAgent.Core;

public interface IJukeboxOrchestrator
{
    event Action<SpotifyTrackMetadata>? MetadataAvailable;

    bool IsStreaming { get; }

    void SetStereoRequested(bool enabled);
    void Start(string targetIp, int targetPort, string? playerUuid = null);
    void Stop();
    void StopForGameExit();
    IReadOnlyList<string> UpdateRuntimeSettings(RuntimeAudioSettingsPatch patch, string source = "IPC");
    string SaveRuntimeSettings();
    string GetRuntimeSettingsSummary();
}
