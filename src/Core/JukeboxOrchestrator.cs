using System.Globalization;
using System.Reflection;
using System.Text.Json.Serialization;
using SpotifyJukeboxAgent.Audio;
using SpotifyJukeboxAgent.Configuration;
using SpotifyJukeboxAgent.Media;
using SpotifyJukeboxAgent.Network;
using SpotifyJukeboxAgent.Profiles;

namespace SpotifyJukeboxAgent.Core;

/// <summary>
/// Joins capture, Opus and UDP into one stream, lowers the music player while it runs, and keeps
/// the "Audio Agent" values of params.txt and the live gain settings in step.
/// </summary>
public sealed class JukeboxOrchestrator : IJukeboxOrchestrator, IDisposable
{
    private const string SpotifyVolumeKey = "spotify_volume";
    /// <summary>
    /// The catalog default of spotify_volume in params.txt.
    /// </summary>
    private const int DefaultSpotifyVolumePercent = 2;

    /// <summary>
    /// The "Audio Agent" keys of params.txt are the JSON names of the patch members.
    /// </summary>
    private static readonly Dictionary<string, PropertyInfo> AudioAgentKeys = typeof(RuntimeAudioSettingsPatch)
        .GetProperties()
        .Where(property => property.GetCustomAttribute<JsonPropertyNameAttribute>() is not null)
        .ToDictionary(property => property.GetCustomAttribute<JsonPropertyNameAttribute>()!.Name, StringComparer.OrdinalIgnoreCase);

    private readonly object _gate = new();
    private readonly IAudioCaptureService _capture;
    private readonly ConcentusOpusEncoder _encoder;
    private readonly IUdpStreamer _streamer;
    private readonly SpotifyVolumeController _spotifyVolume;
    private readonly SpotifyMetadataProvider _metadataProvider;
    private readonly string _paramsFilePath;
    private bool _stereoRequested;
    private volatile bool _stereoStreaming;
    private volatile bool _isStreaming;
    private int _spotifyVolumePercent = DefaultSpotifyVolumePercent;

    public event Action<SpotifyTrackMetadata>? MetadataAvailable;

    /// <summary>
    /// The capture is built from settings (appsettings.json); the values of params.txt are
    /// applied over them here and at each Start.
    /// </summary>
    public JukeboxOrchestrator(
        IAudioCaptureService capture,
        ConcentusOpusEncoder encoder,
        IUdpStreamer streamer,
        SpotifyVolumeController spotifyVolume,
        LufsSettings settings,
        string runtimeRoot,
        SpotifyMetadataProvider metadataProvider)
    {
        _capture = capture;
        _encoder = encoder;
        _streamer = streamer;
        _spotifyVolume = spotifyVolume;
        _metadataProvider = metadataProvider;
        _paramsFilePath = Path.Combine(runtimeRoot, "params.txt");

        _capture.PcmSamplesAvailable += OnPcmSamplesAvailable;
        _capture.ProcessLost += OnProcessLost;
        _encoder.OpusPacketReady += _streamer.Send;
        _metadataProvider.MetadataChanged += OnMetadataChanged;
        ApplyParamsFile();
    }

    public bool IsStreaming => _isStreaming;

    public void SetStereoRequested(bool enabled)
    {
        lock (_gate)
        {
            _stereoRequested = enabled;
        }
    }

    public void Start(string targetIp, int targetPort, string? playerUuid = null)
    {
        lock (_gate)
        {
            if (_isStreaming)
            {
                StopCore("[Jukebox] Restarting the stream on the new target.");
            }

            ApplyParamsFile();
            _stereoStreaming = _stereoRequested;
            _streamer.SetAudioFormatByte(_stereoStreaming ? UdpStreamer.StereoFormat : UdpStreamer.MonoFormat);
            _encoder.Channels = _stereoStreaming ? 2 : 1;
            _streamer.Open(targetIp, targetPort, playerUuid ?? string.Empty);
            try
            {
                // The player is turned down to spotify_volume %, and the capture makes the level
                // up again; without a session to turn down there is nothing to make up.
                if (_spotifyVolume.TrySetVolume(_spotifyVolumePercent / 100f))
                {
                    _capture.SetCompensatoryGain(100f / _spotifyVolumePercent);
                }

                _capture.Start();
            }
            catch
            {
                _capture.SetCompensatoryGain(1f);
                _spotifyVolume.Restore();
                _streamer.Close();
                throw;
            }

            _metadataProvider.Start();
            _isStreaming = true;
            Console.WriteLine($"[Jukebox] Streaming {_capture.CurrentSourceDescription} ({(_stereoStreaming ? "stereo" : "mono")}) to {targetIp}:{targetPort}.");
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            StopCore("[Jukebox] Stream stopped.");
        }
    }

    public void StopForGameExit()
    {
        lock (_gate)
        {
            StopCore("[Jukebox] Stream stopped: the game has exited.");
        }
    }

    private void StopCore(string logLine)
    {
        _isStreaming = false;
        _capture.Stop();
        _streamer.Close();
        _spotifyVolume.Restore();
        _capture.SetCompensatoryGain(1f);
        Console.WriteLine(logLine);
    }

    public IReadOnlyList<string> UpdateRuntimeSettings(RuntimeAudioSettingsPatch patch, string source = "IPC")
    {
        var lines = _capture.UpdateRuntimeSettings(patch)
            .Select(change => $"{change.Name}: {change.OldValue} -> {change.NewValue}")
            .ToList();
        foreach (var line in lines)
        {
            Console.WriteLine($"[Settings/{source}] {line}");
        }

        return lines;
    }

    public string SaveRuntimeSettings()
    {
        var snapshot = _capture.GetRuntimeSettingsSnapshot();
        var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [SpotifyVolumeKey] = _spotifyVolumePercent.ToString(CultureInfo.InvariantCulture)
        };
        foreach (var (key, property) in AudioAgentKeys)
        {
            var value = typeof(RuntimeAudioSettingsSnapshot).GetProperty(property.Name)!.GetValue(snapshot);
            updates[key] = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }

        var count = ParamsShareLinkCodec.ApplyUpdatesToParamsFile(_paramsFilePath, updates);
        var message = $"{count} parametre(s) enregistre(s) dans {_paramsFilePath}.";
        Console.WriteLine("[Settings] " + message);
        return message;
    }

    public string GetRuntimeSettingsSummary()
    {
        var snapshot = _capture.GetRuntimeSettingsSnapshot();
        var momentary = snapshot.MomentaryLufs is { } lufs ? lufs.ToString("F1", CultureInfo.InvariantCulture) + " LUFS" : "n/a";
        return string.Format(
            CultureInfo.InvariantCulture,
            "Dynamique {0} | cible {1:F1} LUFS | gain {2:F1}..{3:F1} dB | gain actuel {4:F1} dB | momentane {5} | true-peak {6:F1} dBTP",
            snapshot.DynamicEnabled ? "on" : "off",
            snapshot.TargetLufs,
            snapshot.MinGainDb,
            snapshot.MaxGainDb,
            snapshot.CurrentGainDb,
            momentary,
            snapshot.TruePeakLimitDbtp);
    }

    /// <summary>
    /// Keys absent or blank in params.txt leave the current value as it is.
    /// </summary>
    private void ApplyParamsFile()
    {
        if (!File.Exists(_paramsFilePath))
        {
            return;
        }

        var patch = new RuntimeAudioSettingsPatch();
        foreach (var line in File.ReadAllLines(_paramsFilePath))
        {
            if (!ParamsShareLinkCodec.TryParseParamLine(line, out var key, out var value, out _) || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            try
            {
                if (string.Equals(key, SpotifyVolumeKey, StringComparison.OrdinalIgnoreCase))
                {
                    _spotifyVolumePercent = Math.Clamp((int)Math.Round(double.Parse(value, CultureInfo.InvariantCulture)), 1, 100);
                }
                else if (AudioAgentKeys.TryGetValue(key, out var property))
                {
                    var type = Nullable.GetUnderlyingType(property.PropertyType)!;
                    property.SetValue(patch, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                Console.WriteLine($"[Params] Ignored {key}: '{value}' is not a valid value.");
            }
        }

        UpdateRuntimeSettings(patch, "params.txt");
    }

    private void OnPcmSamplesAvailable(ReadOnlyMemory<short> pcm)
    {
        if (!_isStreaming)
        {
            return;
        }

        if (_stereoStreaming)
        {
            _encoder.Feed(pcm.Span);
            return;
        }

        // The capture delivers interleaved stereo; a mono stream takes the mean of each pair.
        var stereo = pcm.Span;
        var mono = new short[stereo.Length / 2];
        for (var i = 0; i < mono.Length; i++)
        {
            mono[i] = (short)((stereo[2 * i] + stereo[(2 * i) + 1]) / 2);
        }

        _encoder.Feed(mono);
    }

    private void OnProcessLost()
    {
        Console.WriteLine("[Jukebox] ProcessLost: the captured music player is gone, stopping the stream.");
        Stop();
    }

    private void OnMetadataChanged(object? sender, SpotifyTrackMetadata metadata)
    {
        MetadataAvailable?.Invoke(metadata);
    }

    public void Dispose()
    {
        Stop();
        _capture.PcmSamplesAvailable -= OnPcmSamplesAvailable;
        _capture.ProcessLost -= OnProcessLost;
        _encoder.OpusPacketReady -= _streamer.Send;
        _metadataProvider.MetadataChanged -= OnMetadataChanged;
        _capture.Dispose();
        _encoder.Dispose();
        _streamer.Dispose();
        _metadataProvider.Dispose();
    }
}
