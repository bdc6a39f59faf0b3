using System.Text.Json.Serialization;

namespace SpotifyJukeboxAgent.Configuration;

/// <summary>
/// Settings to change while the agent runs; a null member is left as it is. The JSON names are
/// the "Audio Agent" keys of params.txt.
/// </summary>
public sealed class RuntimeAudioSettingsPatch
{
    [JsonPropertyName("dynamic")] public bool? DynamicEnabled { get; set; }
    [JsonPropertyName("manual_gain_db")] public double? ManualGainDb { get; set; }
    [JsonPropertyName("target_lufs")] public double? TargetLufs { get; set; }
    [JsonPropertyName("min_gain_db")] public double? MinGainDb { get; set; }
    [JsonPropertyName("max_gain_db")] public double? MaxGainDb { get; set; }
    [JsonPropertyName("attack_ms")] public double? AttackMs { get; set; }
    [JsonPropertyName("release_ms")] public double? ReleaseMs { get; set; }
    [JsonPropertyName("measurement_floor_lufs")] public double? MeasurementFloorLufs { get; set; }
    [JsonPropertyName("silence_hold_ms")] public double? SilenceHoldMs { get; set; }
    [JsonPropertyName("drift_return_db_per_sec")] public double? DriftReturnDbPerSecond { get; set; }
    [JsonPropertyName("momentary_window_ms")] public int? MomentaryWindowMs { get; set; }
    [JsonPropertyName("short_term_window_ms")] public int? ShortTermWindowMs { get; set; }
    [JsonPropertyName("lufs_step_ms")] public int? LufsStepWindowMs { get; set; }
    [JsonPropertyName("integrated_abs_gate_lufs")] public double? IntegratedAbsoluteGateLufs { get; set; }
    [JsonPropertyName("integrated_rel_gate_lu")] public double? IntegratedRelativeGateLu { get; set; }
    [JsonPropertyName("true_peak_limit_dbtp")] public double? TruePeakLimitDbtp { get; set; }
    [JsonPropertyName("lookahead_ms")] public double? LookAheadMs { get; set; }
    [JsonPropertyName("limiter_release_ms")] public double? LimiterReleaseMs { get; set; }

    [JsonIgnore]
    public bool IsEmpty => DynamicEnabled is null && ManualGainDb is null && TargetLufs is null && MinGainDb is null
        && MaxGainDb is null && AttackMs is null && ReleaseMs is null && MeasurementFloorLufs is null
        && SilenceHoldMs is null && DriftReturnDbPerSecond is null && MomentaryWindowMs is null
        && ShortTermWindowMs is null && LufsStepWindowMs is null && IntegratedAbsoluteGateLufs is null
        && IntegratedRelativeGateLu is null && TruePeakLimitDbtp is null && LookAheadMs is null
        && LimiterReleaseMs is null;
}

/// <summary>
/// The settings in force, plus the live gain and loudness that the capture adds to them.
/// </summary>
public sealed record RuntimeAudioSettingsSnapshot
{
    public bool DynamicEnabled { get; init; }
    public double ManualGainDb { get; init; }
    public double TargetLufs { get; init; }
    public double MinGainDb { get; init; }
    public double MaxGainDb { get; init; }
    public double AttackMs { get; init; }
    public double ReleaseMs { get; init; }
    public double MeasurementFloorLufs { get; init; }
    public double SilenceHoldMs { get; init; }
    public double DriftReturnDbPerSecond { get; init; }
    public int MomentaryWindowMs { get; init; }
    public int ShortTermWindowMs { get; init; }
    public int LufsStepWindowMs { get; init; }
    public double IntegratedAbsoluteGateLufs { get; init; }
    public double IntegratedRelativeGateLu { get; init; }
    public double TruePeakLimitDbtp { get; init; }
    public double LookAheadMs { get; init; }
    public double LimiterReleaseMs { get; init; }

    public double CurrentGainDb { get; init; }
    public double? MomentaryLufs { get; init; }
}

public sealed record RuntimeSettingChange(string Name, string OldValue, string NewValue);
