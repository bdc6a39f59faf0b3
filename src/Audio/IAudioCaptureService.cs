/*
 * Contract for audio capture that raises PCM blocks and a process-lost event, exposes peak and
 * spectrum readings, and accepts gain and runtime audio setting changes.
 */
namespace SpotifyJukeboxAgent.Audio;

public interface IAudioCaptureService : IDisposable
{
    event Action<ReadOnlyMemory<short>> PcmSamplesAvailable;
    event Action ProcessLost;

    bool IsCapturing { get; }
    string CurrentSourceDescription { get; }
    float LatestPeak { get; }
    IReadOnlyList<float> LatestSpectrum { get; }

    void SetCompensatoryGain(float gainLinear);
    IReadOnlyList<Configuration.RuntimeSettingChange> UpdateRuntimeSettings(Configuration.RuntimeAudioSettingsPatch patch);
    Configuration.RuntimeAudioSettingsSnapshot GetRuntimeSettingsSnapshot();
    void Start();
    void Stop();
}
