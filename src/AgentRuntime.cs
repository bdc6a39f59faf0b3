/*
 * Builds and owns the agent's audio pipeline and its local control server. The constructor creates
 * the capture, Opus encoder, UDP streamer, volume controller and metadata provider and hands them
 * to a JukeboxOrchestrator. It then probes the relay once and starts a local WebSocket server on
 * top of the orchestrator. The relay host, port, player UUID and last probe result are shared
 * across threads and are read or written only under _stateGate. The rest of the code manages
 * params.txt: it merges the file with a built-in catalog of defaults, saves edits, and exports or
 * imports share links through ParamsShareLinkCodec.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SpotifyJukeboxAgent.Audio;
using SpotifyJukeboxAgent.Configuration;
using SpotifyJukeboxAgent.Core;
using SpotifyJukeboxAgent.Ipc;
using SpotifyJukeboxAgent.Media;
using SpotifyJukeboxAgent.Network;
using SpotifyJukeboxAgent.Profiles;

namespace SpotifyJukeboxAgent;

public sealed partial class AgentRuntime : IDisposable
{
    /// <summary>
    /// Guards _relayHost, _relayPort, _playerUuid, _relayProbe and _lastRelayProbeUtc, so readers
    /// on other threads never see a half-updated target or probe.
    /// </summary>
    private readonly object _stateGate = new();

    private readonly WasapiLoopbackCaptureService _capture;
    private readonly ConcentusOpusEncoder _encoder;
    private readonly UdpStreamer _streamer;
    private readonly SpotifyVolumeController _spotifyVolume;
    private readonly SpotifyMetadataProvider _metadataProvider;
    private readonly JukeboxOrchestrator _orchestrator;
    private readonly FleckWebSocketServer _ipc;
    private readonly UpdateSettings _updateSettings;
    private readonly string _clientVersion;

    private string _relayHost = UdpStreamer.DefaultRelayHost;
    private int _relayPort = UdpStreamer.DefaultRelayPort;
    /// <summary>
    /// Last relay probe result. It is set first by the constructor and later by RefreshRelayProbe.
    /// </summary>
    private RelayProbeResult _relayProbe;
    /// <summary>
    /// UTC time of the last probe. ShouldRefreshRelayProbe compares it with the current time to
    /// throttle probes.
    /// </summary>
    private DateTime _lastRelayProbeUtc;
    private string? _playerUuid;
    private bool _spotifyDetectedCache;
    private DateTime _spotifyCacheUntilUtc;

    public string RuntimeRoot { get; }

    public string ParamsFilePath { get; }

    public string RuntimeConfigPath { get; }

    public UpdateSettings UpdateSettings => _updateSettings;

    public string ClientVersion => _clientVersion;

    public bool IsStreaming => _orchestrator.IsStreaming;

    public bool IsModDetected => _ipc.HasConnectedClients;

    public int ConnectedModCount => _ipc.ConnectedClientCount;

    /// <summary>
    /// True only when the last probe found both the WebSocket endpoint reachable and the UDP host
    /// resolvable. A stale probe keeps its old answer until RefreshRelayProbe runs again.
    /// </summary>
    public bool IsRelayConnected
    {
        get
        {
            lock (_stateGate)
            {
                return _relayProbe.WebSocketReachable && _relayProbe.UdpResolvable;
            }
        }
    }

    public float LatestSharedPeak => _capture.LatestPeak;

    public IReadOnlyList<float> LatestSharedSpectrum => _capture.LatestSpectrum;

    public string CurrentAudioSource => _capture.CurrentSourceDescription;

    public bool IsSpotifyDetected => GetSpotifyDetectedCached();

    public string RelayHost
    {
        get
        {
            lock (_stateGate)
            {
                return _relayHost;
            }
        }
    }

    public int RelayPort
    {
        get
        {
            lock (_stateGate)
            {
                return _relayPort;
            }
        }
    }

    public string? PlayerUuid
    {
        get
        {
            lock (_stateGate)
            {
                return _playerUuid;
            }
        }
    }

    public RelayProbeResult PreflightResult
    {
        get
        {
            lock (_stateGate)
            {
                return _relayProbe;
            }
        }
    }

    public AgentRuntime(string runtimeRoot, AppSettings settings)
    {
        RuntimeRoot = runtimeRoot;
        ParamsFilePath = Path.Combine(runtimeRoot, "params.txt");
        RuntimeConfigPath = Path.Combine(runtimeRoot, "config.json");
        _updateSettings = settings.Update ?? new UpdateSettings();
        // Computed once, so ClientVersion costs nothing on later reads.
        _clientVersion = ResolveClientVersion();
        _capture = new WasapiLoopbackCaptureService(settings.Audio);
        // The Opus bitrate, 96 kbit/s.
        _encoder = new ConcentusOpusEncoder(96000);
        _streamer = new UdpStreamer();
        _spotifyVolume = new SpotifyVolumeController();
        _metadataProvider = new SpotifyMetadataProvider();
        // All streaming work goes through the orchestrator, which shares the capture, encoder,
        // streamer and volume instances created above; AgentRuntime only forwards to it.
        _orchestrator = new JukeboxOrchestrator(
            _capture,
            _encoder,
            _streamer,
            _spotifyVolume,
            settings.Audio,
            runtimeRoot,
            _metadataProvider);

        _ipc = new FleckWebSocketServer(_orchestrator, "ws://127.0.0.1:8080");
        // Runs synchronously before any target is configured, so it always checks the default
        // relay host and port with no timeout argument. It runs before the IPC server starts.
        _relayProbe = RelayConnectivityChecker.Probe(UdpStreamer.DefaultRelayHost, 8082, UdpStreamer.DefaultRelayPort, null);
        _lastRelayProbeUtc = DateTime.UtcNow;
        RelayConnectivityChecker.LogResult(_relayProbe);
        // Started last, once the orchestrator it serves exists.
        _ipc.Start();

        Console.WriteLine("[UI] Agent IPC server running (ws://127.0.0.1:8080).");
    }

    private static string ResolveClientVersion()
    {
        var assembly = typeof(AgentRuntime).Assembly;

        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var metadataStart = informational.IndexOf('+');
            return metadataStart >= 0 ? informational[..metadataStart] : informational;
        }

        var version = assembly.GetName().Version;
        return version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Normalizes the input before storing it: a blank host becomes the default relay host, a port
    /// of 0 or below becomes the default port, and a blank UUID becomes null. For example, ("  ",
    /// -1, " ") stores the defaults and a null UUID. All three values are written under one lock,
    /// so a concurrent StartStreaming snapshot sees a consistent trio.
    /// </summary>
    public void ConfigureStreamTarget(string relayHost, int relayPort, string? playerUuid)
    {
        var normalizedHost = string.IsNullOrWhiteSpace(relayHost) ? UdpStreamer.DefaultRelayHost : relayHost.Trim();
        var normalizedPort = relayPort <= 0 ? UdpStreamer.DefaultRelayPort : relayPort;
        var normalizedPlayerUuid = string.IsNullOrWhiteSpace(playerUuid) ? null : playerUuid.Trim();

        lock (_stateGate)
        {
            _relayHost = normalizedHost;
            _relayPort = normalizedPort;
            _playerUuid = normalizedPlayerUuid;
        }
    }

    public void StartStreaming(string? relayHost, int relayPort, string? playerUuid)
    {
        // A null host is passed on as empty, which ConfigureStreamTarget then replaces with the
        // default host.
        ConfigureStreamTarget(relayHost ?? string.Empty, relayPort, playerUuid);
        StartStreaming();
    }

    public void StartStreaming()
    {
        string host;
        int port;
        string? playerUuid;

        // Copies the target under the lock, then starts the orchestrator outside it, so a slow
        // start never blocks the property getters.
        lock (_stateGate)
        {
            host = _relayHost;
            port = _relayPort;
            playerUuid = _playerUuid;
        }

        _orchestrator.Start(host, port, playerUuid);
    }

    public void StopStreaming()
    {
        _orchestrator.Stop();
    }

    public string SaveRuntimeSettings()
    {
        return _orchestrator.SaveRuntimeSettings();
    }

    public string GetRuntimeSettingsSummary()
    {
        return _orchestrator.GetRuntimeSettingsSummary();
    }

    /// <summary>
    /// Reads the target under the lock, runs the probe with no lock held, then stores the result
    /// and timestamp under the lock again. The default timeout is two seconds. If the target
    /// changes during the probe, the stored result belongs to the old target.
    /// </summary>
    public RelayProbeResult RefreshRelayProbe(TimeSpan? timeout = null)
    {
        string host;
        int relayPort;

        lock (_stateGate)
        {
            host = _relayHost;
            relayPort = _relayPort;
        }

        var result = RelayConnectivityChecker.Probe(host, 8082, relayPort, timeout ?? TimeSpan.FromSeconds(2));

        lock (_stateGate)
        {
            _relayProbe = result;
            _lastRelayProbeUtc = DateTime.UtcNow;
        }

        return result;
    }

    /// <summary>
    /// Example: with a 30-second interval and a last probe 31 seconds ago, this returns true.
    /// </summary>
    public bool ShouldRefreshRelayProbe(TimeSpan minInterval)
    {
        lock (_stateGate)
        {
            return DateTime.UtcNow - _lastRelayProbeUtc >= minInterval;
        }
    }

    /// <summary>
    /// Returns every catalog key in catalog order. The file's value is used when it is present and
    /// not blank; otherwise the catalog default is used. After those come any extra file keys,
    /// sorted case-insensitively, under the "Autres" category. Keys match case-insensitively, and
    /// when a key repeats in the file the last line wins. A missing file yields only the defaults.
    /// </summary>
    public IReadOnlyList<RuntimeParamField> LoadParamsFields()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (File.Exists(ParamsFilePath))
        {
            foreach (var line in File.ReadAllLines(ParamsFilePath))
            {
                if (!TryParseParamLine(line, out var key, out var value, out _))
                {
                    continue;
                }

                values[key] = value;
            }
        }

        // Sized for the worst case, where every file key is an extra key.
        var fields = new List<RuntimeParamField>(ParamCatalog.Length + values.Count);
        foreach (var definition in ParamCatalog)
        {
            var current = values.TryGetValue(definition.Key, out var fromFile) && !string.IsNullOrWhiteSpace(fromFile)
                ? fromFile
                : definition.Value;

            fields.Add(new RuntimeParamField(definition.Category, definition.Key, current));
        }

        foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            var key = pair.Key;
            var value = pair.Value;

            // Catalog keys were already emitted above with their file value, so they are skipped
            // here to avoid duplicates.
            if (KnownParamKeys.Contains(key))
            {
                continue;
            }

            fields.Add(new RuntimeParamField("Autres", key, value));
        }

        return fields;
    }

    /// <summary>
    /// Trims keys and values and drops blank keys; if a key appears twice, the later field wins.
    /// When nothing is left, the file is not touched.
    /// </summary>
    public void SaveParamsFields(IEnumerable<RuntimeParamField> fields)
    {
        var updates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
        {
            var key = field.Key.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            updates[key] = field.Value.Trim();
        }

        if (updates.Count == 0)
        {
            return;
        }

        ParamsShareLinkCodec.ApplyUpdatesToParamsFile(ParamsFilePath, updates);
    }

    /// <summary>
    /// Built from LoadParamsFields, so the link carries catalog defaults for keys absent from the
    /// file as well as any extra keys.
    /// </summary>
    public string BuildParamsShareLink()
    {
        var fields = LoadParamsFields();
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in fields)
        {
            var key = field.Key.Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            values[key] = field.Value.Trim();
        }

        return ParamsShareLinkCodec.BuildLink(values);
    }

    public bool TryImportParamsShareLink(string link, out int importedCount, out string message)
    {
        importedCount = 0;
        message = string.Empty;

        // When parsing fails, the codec's error is returned as the message and params.txt is not
        // written.
        if (!ParamsShareLinkCodec.TryParseLink(link, out var values, out var error))
        {
            message = error;
            return false;
        }

        importedCount = ParamsShareLinkCodec.ApplyUpdatesToParamsFile(ParamsFilePath, values);
        message = $"Profil importe: {importedCount} parametres.";
        return true;
    }

    /// <summary>
    /// Ordered list of known parameters with their category and default value. It sets both the
    /// display order in LoadParamsFields and which keys count as known.
    /// </summary>
    private static readonly RuntimeParamField[] ParamCatalog =
    [
        new("Audio Agent", "spotify_volume", "2"),
        new("Audio Agent", "dynamic", "true"),
        new("Audio Agent", "manual_gain_db", "0"),
        new("Audio Agent", "target_lufs", "-18"),
        new("Audio Agent", "min_gain_db", "-72"),
        new("Audio Agent", "max_gain_db", "72"),
        new("Audio Agent", "attack_ms", "80"),
        new("Audio Agent", "release_ms", "2500"),
        new("Audio Agent", "measurement_floor_lufs", "-70"),
        new("Audio Agent", "silence_hold_ms", "1200"),
        new("Audio Agent", "drift_return_db_per_sec", "1.5"),
        new("Audio Agent", "momentary_window_ms", "400"),
        new("Audio Agent", "short_term_window_ms", "3000"),
        new("Audio Agent", "lufs_step_ms", "100"),
        new("Audio Agent", "integrated_abs_gate_lufs", "-70"),
        new("Audio Agent", "integrated_rel_gate_lu", "10"),
        new("Audio Agent", "true_peak_limit_dbtp", "-1.0"),
        new("Audio Agent", "lookahead_ms", "5"),
        new("Audio Agent", "limiter_release_ms", "50"),

        new("Obstruction Mod", "obstruction", "true"),
        new("Obstruction Mod", "obstruction_raycast_interval_ticks", "5"),
        new("Obstruction Mod", "obstruction_clear_gain", "1.0"),
        new("Obstruction Mod", "obstruction_clear_gainhf", "1.0"),
        new("Obstruction Mod", "obstruction_obstructed_gain", "0.75"),
        new("Obstruction Mod", "obstruction_obstructed_gainhf", "0.20"),
        new("Obstruction Mod", "obstruction_smooth", "0.26"),
        new("Obstruction Mod", "obstruction_epsilon", "0.005"),

        new("Reverb Mod", "reverb", "true"),
        new("Reverb Mod", "reverb_scan_interval_ticks", "10"),
        new("Reverb Mod", "reverb_scan_ray_count", "18"),
        new("Reverb Mod", "reverb_scan_max_distance", "12.0"),
        new("Reverb Mod", "reverb_decay_min_seconds", "0.10"),
        new("Reverb Mod", "reverb_decay_max_seconds", "3.00"),
        new("Reverb Mod", "reverb_gainhf_absorbent", "0.20"),
        new("Reverb Mod", "reverb_gainhf_hard", "1.00"),
        new("Reverb Mod", "reverb_density_min", "0.15"),
        new("Reverb Mod", "reverb_density_max", "1.00"),
        new("Reverb Mod", "reverb_diffusion_base", "0.35"),
        new("Reverb Mod", "reverb_diffusion_close_surface_weight", "0.45"),
        new("Reverb Mod", "reverb_diffusion_hard_weight", "0.20"),
        new("Reverb Mod", "reverb_smooth_decay", "0.12"),
        new("Reverb Mod", "reverb_smooth_gainhf", "0.14"),
        new("Reverb Mod", "reverb_epsilon", "0.005"),
        new("Reverb Mod", "reverb_sabine_blend", "0.60"),
        new("Reverb Mod", "reverb_ceiling_scale_decay", "0.30"),
        new("Reverb Mod", "reverb_ceiling_scale_density", "0.20"),
        new("Reverb Mod", "reverb_hysteresis_band", "0.05"),
        new("Reverb Mod", "reverb_eaxreverb_enabled", "true"),
        new("Reverb Mod", "reverb_reflections_gain", "0.05"),
        new("Reverb Mod", "reverb_reflections_delay_max", "0.03"),
        new("Reverb Mod", "reverb_late_reverb_gain_max", "0.60"),
        new("Reverb Mod", "reverb_echo_time", "0.15"),
        new("Reverb Mod", "reverb_echo_depth", "0.20"),
        new("Reverb Mod", "reverb_intensity", "1.00"),

        new("Visualiseur Mod", "visualizer_sensitivity", "3"),
        new("Visualiseur Mod", "visualizer_smooth", "0.3"),
        new("Visualiseur Mod", "visualizer_y_offset_blocks", "1.4"),
        new("Visualiseur Mod", "visualizer_block_count", "7"),

        new("Jukebox Mod", "listen_radius_blocks", "64"),

        new("Spatial Mod", "nearfield_start_blocks", "0.5"),
        new("Spatial Mod", "nearfield_end_blocks", "6.0"),
        new("Spatial Mod", "nearfield_curve", "scurve"),
        new("Spatial Mod", "nearfield_max_gain", "1.0"),
        new("Spatial Mod", "hrtf_enabled", "true"),
        new("Spatial Mod", "hrtf_id", "-1"),
        new("Spatial Mod", "listener_back_gainhf", "0.65"),
        new("Spatial Mod", "listener_cone_inner_cos", "0.5"),
        new("Spatial Mod", "listener_cone_outer_cos", "-0.5"),
        new("Spatial Mod", "doppler_factor", "0.20"),
        new("Spatial Mod", "doppler_velocity_smooth", "0.20"),
        new("Spatial Mod", "occlusion_reverb_gain", "0.20"),
        new("Spatial Mod", "occlusion_reverb_gainhf", "0.10"),
        new("Spatial Mod", "occlusion_thickness_threshold_blocks", "2.0")
    ];

    /// <summary>
    /// Case-insensitive, like the file dictionary, so "Dynamic" in the file matches the catalog key
    /// "dynamic".
    /// </summary>
    private static readonly HashSet<string> KnownParamKeys = ParamCatalog
        .Select(field => field.Key)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses a "key: value # comment" line. For example, "  target_lufs: -16 # louder" yields key
    /// "target_lufs" and value "-16". Blank lines, lines starting with '#', lines with no ':',
    /// lines starting with ':' and lines with a blank key all return false. Everything after the
    /// first '#' in the value is dropped, including a '#' meant as part of the value.
    /// </summary>
    private static bool TryParseParamLine(string line, out string key, out string value, out int separatorIndex)
    {
        key = string.Empty;
        value = string.Empty;
        separatorIndex = -1;

        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var trimmed = line.Trim();
        if (trimmed.StartsWith('#'))
        {
            return false;
        }

        // Searched on the untrimmed line, so separatorIndex refers to positions in the raw line.
        separatorIndex = line.IndexOf(':');
        if (separatorIndex <= 0)
        {
            return false;
        }

        key = line[..separatorIndex].Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        value = line[(separatorIndex + 1)..];
        var commentIndex = value.IndexOf('#');
        if (commentIndex >= 0)
        {
            value = value[..commentIndex];
        }

        value = value.Trim();
        return true;
    }

    /// <summary>
    /// Exceptions from stopping are swallowed, so the IPC server and orchestrator are still
    /// disposed. The server is disposed before the orchestrator it calls into.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _orchestrator.Stop();
        }
        catch
        {
        }

        _ipc.Dispose();
        _orchestrator.Dispose();
    }
}

/// <summary>
/// One editable parameter: its display category, its key in params.txt and its current value as
/// text.
/// </summary>
public sealed record RuntimeParamField(string Category, string Key, string Value);
