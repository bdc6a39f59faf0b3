/*
 * Levels audio toward a target loudness and limits its peaks, one block of samples at a time. Each
 * Process call sends the raw samples to LufsMeter, multiplies them by the current leveling gain
 * and the compensatory gain, and passes them through a look-ahead limiter that delays the output
 * by the buffer length. After the block, it reads the meter and sets the gain for the next block,
 * so gain is fixed within a block. Runtime patches, property reads and processing all share the
 * single lock. Every settings change must be followed by RecomputeDerived_NoLock, which rebuilds
 * the linear values, the limiter buffer and the meter windows.
 */
using System;
using System.Collections.Generic;
using SpotifyJukeboxAgent.Configuration;

namespace SpotifyJukeboxAgent.Audio.AudioProcessing;

/// <summary>
/// EBU R128 oriented automatic gain control with look-ahead true-peak limiting.
/// </summary>
public sealed class GainController
{
    /// <summary>
    /// At least 8000. Sets the block duration, the look-ahead buffer size and the limiter release
    /// step.
    /// </summary>
    private readonly int _sampleRate;
    private readonly LufsMeter _lufsMeter;
    /// <summary>
    /// Serializes the audio path, parameter updates and every property read, so readers never see a
    /// half-applied patch.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Ring buffer of levelled samples, one look-ahead length long, so output lags input by exactly
    /// its length.
    /// </summary>
    private float[] _lookAheadBuffer;
    private int _lookAheadWrite;
    /// <summary>
    /// Counts up only while the buffer is first filling; until it equals the length, the limiter
    /// outputs zeros.
    /// </summary>
    private int _lookAheadCount;

    private bool _dynamicEnabled;
    private double _manualGainDb;
    private double _targetLufs;
    private double _minGainDb;
    private double _maxGainDb;
    private double _attackMilliseconds;
    private double _releaseMilliseconds;
    private double _measurementFloorLufs;
    private double _silenceHoldMilliseconds;
    private double _driftReturnDbPerSecond;
    private int _momentaryWindowMs;
    private int _shortTermWindowMs;
    private int _lufsStepWindowMs;
    private double _integratedAbsGateLufs;
    private double _integratedRelGateLu;
    private double _lookAheadMilliseconds;
    private double _truePeakLimitDbtp;
    private double _limiterReleaseMilliseconds;

    /// <summary>
    /// Derived from the dB fields above; they are stale until RecomputeDerived_NoLock runs again.
    /// </summary>
    private double _manualGainLinear;
    private double _minGainLinear;
    private double _maxGainLinear;
    private double _silenceRmsThresholdLinear;
    private float _truePeakLimitLinear;
    private float _limiterReleasePerSample;

    /// <summary>
    /// _currentGain is the leveling gain applied in the sample loop and moves toward _targetGain
    /// through SmoothGain. The compensatory gain is multiplied on top separately.
    /// </summary>
    private double _currentGain = 1.0;
    private double _targetGain = 1.0;
    private double _compensatoryGain = 1.0;
    /// <summary>
    /// Drops at once to the required gain and climbs back linearly by _limiterReleasePerSample.
    /// </summary>
    private float _limiterGain = 1.0f;
    /// <summary>
    /// Time accumulated in blocks judged silent or below the floor; reset by any measurable block.
    /// </summary>
    private double _silenceDurationSeconds;

    /// <summary>
    /// Raw meter readings for the input before any gain, NaN when the meter has no value. The
    /// properties add the compensatory gain back when reporting.
    /// </summary>
    private double _lastMomentaryLufs = double.NaN;
    private double _lastShortTermLufs = double.NaN;
    private double _lastIntegratedLufs = double.NaN;

    /// <summary>
    /// Null settings mean defaults. The meter starts with fixed 400/3000/100 ms windows, and
    /// RecomputeDerived_NoLock then reconfigures it to the configured windows.
    /// </summary>
    public GainController(LufsSettings? settings = null)
    {
        settings ??= new LufsSettings();

        _sampleRate = Math.Max(8000, settings.SampleRate);
        _lufsMeter = new LufsMeter(_sampleRate, 400, 3000, 100);
        _lookAheadBuffer = Array.Empty<float>();

        _dynamicEnabled = settings.DynamicEnabled;
        _manualGainDb = settings.ManualGainDb;
        _targetLufs = settings.TargetLufs;
        _minGainDb = settings.MinGainDb;
        _maxGainDb = settings.MaxGainDb;
        _attackMilliseconds = settings.AttackMilliseconds;
        _releaseMilliseconds = settings.ReleaseMilliseconds;
        _measurementFloorLufs = settings.MeasurementFloorLufs;
        _silenceHoldMilliseconds = settings.SilenceHoldMilliseconds;
        _driftReturnDbPerSecond = settings.DriftReturnDbPerSecond;

        _momentaryWindowMs = settings.MomentaryWindowMs;
        _shortTermWindowMs = settings.ShortTermWindowMs;
        _lufsStepWindowMs = settings.LufsStepWindowMs;
        _integratedAbsGateLufs = settings.IntegratedAbsoluteGateLufs;
        _integratedRelGateLu = settings.IntegratedRelativeGateLu;

        _lookAheadMilliseconds = settings.LookAheadMilliseconds;
        _truePeakLimitDbtp = settings.TruePeakLimitDbtp;
        // Enforces the 5 ms floor early; RecomputeDerived_NoLock clamps the value again to
        // 5..2000.
        _limiterReleaseMilliseconds = Math.Max(5.0, settings.LimiterReleaseMilliseconds);

        // Must run last. The buffer is still empty, so this always allocates it, because the
        // computed length is at least 1.
        RecomputeDerived_NoLock();
    }

    public double CurrentGainDb
    {
        get
        {
            lock (_gate)
            {
                return ToDb(_currentGain);
            }
        }
    }

    public double TargetGainDb
    {
        get
        {
            lock (_gate)
            {
                return ToDb(_targetGain);
            }
        }
    }

    /// <summary>
    /// Example: current gain 0.5 (about -6.02 dB) with compensatory gain 2.0 (about +6.02 dB)
    /// reports 0 dB.
    /// </summary>
    public double CurrentTotalGainDb
    {
        get
        {
            lock (_gate)
            {
                return ToDb(_currentGain * _compensatoryGain);
            }
        }
    }

    public double TargetTotalGainDb
    {
        get
        {
            lock (_gate)
            {
                return ToDb(_targetGain * _compensatoryGain);
            }
        }
    }

    /// <summary>
    /// Null until the meter has a momentary value. Otherwise the raw reading is shifted by the
    /// compensatory gain in dB, as are the two readings below.
    /// </summary>
    public double? MomentaryLufs
    {
        get
        {
            lock (_gate)
            {
                if (!double.IsFinite(_lastMomentaryLufs))
                {
                    return null;
                }

                return _lastMomentaryLufs + ToDb(_compensatoryGain);
            }
        }
    }

    public double? ShortTermLufs
    {
        get
        {
            lock (_gate)
            {
                if (!double.IsFinite(_lastShortTermLufs))
                {
                    return null;
                }

                return _lastShortTermLufs + ToDb(_compensatoryGain);
            }
        }
    }

    public double? IntegratedLufs
    {
        get
        {
            lock (_gate)
            {
                if (!double.IsFinite(_lastIntegratedLufs))
                {
                    return null;
                }

                return _lastIntegratedLufs + ToDb(_compensatoryGain);
            }
        }
    }

    /// <summary>
    /// Returns the configured values, not the derived linear values.
    /// </summary>
    public RuntimeAudioSettingsSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return new RuntimeAudioSettingsSnapshot
            {
                DynamicEnabled = _dynamicEnabled,
                ManualGainDb = _manualGainDb,
                TargetLufs = _targetLufs,
                MinGainDb = _minGainDb,
                MaxGainDb = _maxGainDb,
                AttackMs = _attackMilliseconds,
                ReleaseMs = _releaseMilliseconds,
                MeasurementFloorLufs = _measurementFloorLufs,
                SilenceHoldMs = _silenceHoldMilliseconds,
                DriftReturnDbPerSecond = _driftReturnDbPerSecond,
                MomentaryWindowMs = _momentaryWindowMs,
                ShortTermWindowMs = _shortTermWindowMs,
                LufsStepWindowMs = _lufsStepWindowMs,
                IntegratedAbsoluteGateLufs = _integratedAbsGateLufs,
                IntegratedRelativeGateLu = _integratedRelGateLu,
                TruePeakLimitDbtp = _truePeakLimitDbtp,
                LookAheadMs = _lookAheadMilliseconds,
                LimiterReleaseMs = _limiterReleaseMilliseconds
            };
        }
    }

    /// <summary>
    /// Each supplied value is clamped to its range and recorded only when it differs from the
    /// current value. A null patch, an empty patch or unchanged values return an empty list.
    /// </summary>
    public IReadOnlyList<RuntimeSettingChange> UpdateParameters(RuntimeAudioSettingsPatch patch)
    {
        if (patch == null || patch.IsEmpty)
        {
            return Array.Empty<RuntimeSettingChange>();
        }

        lock (_gate)
        {
            var changes = new List<RuntimeSettingChange>();
            // Window sizes are captured first, so the meter is reconfigured a second time only
            // when one of them actually changed.
            var previousMomentaryMs = _momentaryWindowMs;
            var previousShortTermMs = _shortTermWindowMs;
            var previousLufsStepMs = _lufsStepWindowMs;

            ApplyBoolChange("Dynamic", patch.DynamicEnabled, ref _dynamicEnabled, changes);
            ApplyDbChange("ManualGain", patch.ManualGainDb, ref _manualGainDb, -60.0, 60.0, changes);
            ApplyDbChange("TargetLufs", patch.TargetLufs, ref _targetLufs, -36.0, -8.0, changes);
            ApplyDbChange("MinGain", patch.MinGainDb, ref _minGainDb, -60.0, 30.0, changes);
            ApplyDbChange("MaxGain", patch.MaxGainDb, ref _maxGainDb, -60.0, 60.0, changes);
            ApplyMsChange("AttackMs", patch.AttackMs, ref _attackMilliseconds, 1.0, 1000.0, changes);
            ApplyMsChange("ReleaseMs", patch.ReleaseMs, ref _releaseMilliseconds, 50.0, 20000.0, changes);
            ApplyDbChange("MeasurementFloor", patch.MeasurementFloorLufs, ref _measurementFloorLufs, -120.0, -20.0, changes);
            ApplyMsChange("SilenceHoldMs", patch.SilenceHoldMs, ref _silenceHoldMilliseconds, 0.0, 20000.0, changes);
            ApplyDbChange("DriftReturnRate", patch.DriftReturnDbPerSecond, ref _driftReturnDbPerSecond, 0.0, 24.0, changes);
            ApplyIntChange("MomentaryWindowMs", patch.MomentaryWindowMs, ref _momentaryWindowMs, 200, 1000, changes);
            ApplyIntChange("ShortTermWindowMs", patch.ShortTermWindowMs, ref _shortTermWindowMs, 1000, 10000, changes);
            ApplyIntChange("LufsStepWindowMs", patch.LufsStepWindowMs, ref _lufsStepWindowMs, 50, 500, changes);
            ApplyDbChange("IntegratedAbsGate", patch.IntegratedAbsoluteGateLufs, ref _integratedAbsGateLufs, -120.0, -20.0, changes);
            ApplyDbChange("IntegratedRelGate", patch.IntegratedRelativeGateLu, ref _integratedRelGateLu, 1.0, 20.0, changes);
            ApplyDbChange("TruePeakLimit", patch.TruePeakLimitDbtp, ref _truePeakLimitDbtp, -6.0, -0.1, changes);
            ApplyMsChange("LookAheadMs", patch.LookAheadMs, ref _lookAheadMilliseconds, 1.0, 30.0, changes);
            ApplyMsChange("LimiterReleaseMs", patch.LimiterReleaseMs, ref _limiterReleaseMilliseconds, 5.0, 2000.0, changes);

            // Keeps Min no greater than Max by raising Max, and reports that as an extra MaxGain
            // change. Example: MinGain 10 with MaxGain 5 sets MaxGain to 10.
            if (_maxGainDb < _minGainDb)
            {
                var oldMax = _maxGainDb;
                _maxGainDb = _minGainDb;
                changes.Add(new RuntimeSettingChange("MaxGain", $"{oldMax:F1}dB", $"{_maxGainDb:F1}dB"));
            }

            if (changes.Count > 0)
            {
                // The recompute also clamps ManualGain into MinGain..MaxGain without adding an
                // entry to changes. A window change then triggers a second Configure call, this
                // time with preserveHistory true.
                var requiresMeterReconfig = _momentaryWindowMs != previousMomentaryMs || _shortTermWindowMs != previousShortTermMs || _lufsStepWindowMs != previousLufsStepMs;
                RecomputeDerived_NoLock();
                if (requiresMeterReconfig)
                {
                    _lufsMeter.Configure(_momentaryWindowMs, _shortTermWindowMs, _lufsStepWindowMs, preserveHistory: true);
                }
            }

            return changes;
        }
    }

    /// <summary>
    /// Clamped to 0.01..100, which is -40..+40 dB. It takes effect on the next Process call.
    /// </summary>
    public void SetCompensatoryGain(double gainLinear)
    {
        lock (_gate)
        {
            _compensatoryGain = Math.Clamp(gainLinear, 0.01, 100.0);
        }
    }

    /// <summary>
    /// Output lags input by the look-ahead length, so after a buffer reset the first buffer-length
    /// samples come out as zero.
    /// </summary>
    public void Process(Span<float> samples)
    {
        if (samples.Length == 0)
        {
            return;
        }

        lock (_gate)
        {
            // Example: 480 samples at 48000 Hz give a block of 0.01 s.
            var blockSeconds = samples.Length / (double)_sampleRate;
            double blockMeanSquare = 0.0;

            for (var i = 0; i < samples.Length; i++)
            {
                double sample = samples[i];
                blockMeanSquare += sample * sample;
                // The meter sees the raw sample before any gain, so its readings describe the
                // input and not the output.
                _lufsMeter.PushSample((float)sample);

                var leveled = (float)(sample * _currentGain * _compensatoryGain);
                samples[i] = ApplyLookAheadLimiter(leveled);
            }

            // RMS of the raw input block; the silence test later scales it by the compensatory
            // gain.
            var blockRms = Math.Sqrt(blockMeanSquare / samples.Length);
            UpdateLoudnessTelemetry_NoLock();
            AdjustGainFromLoudness_NoLock(blockSeconds, blockRms);
        }
    }

    /// <summary>
    /// Converts to float with a 1/32768 scale, runs the float path, then converts back with a 32767
    /// scale, rounding and clamping. Allocates a new float array on each call.
    /// </summary>
    public void Process(Span<short> samples)
    {
        if (samples.Length == 0)
        {
            return;
        }

        var temp = new float[samples.Length];
        for (var i = 0; i < samples.Length; i++)
        {
            temp[i] = samples[i] / 32768.0f;
        }

        Process(temp);

        for (var i = 0; i < samples.Length; i++)
        {
            var scaled = (int)MathF.Round(temp[i] * 32767.0f);
            samples[i] = (short)Math.Clamp(scaled, short.MinValue, short.MaxValue);
        }
    }

    /// <summary>
    /// Each call writes one sample and returns the sample written one buffer length earlier, scaled
    /// by the limiter gain.
    /// </summary>
    private float ApplyLookAheadLimiter(float sample)
    {
        _lookAheadBuffer[_lookAheadWrite] = sample;
        _lookAheadWrite = (_lookAheadWrite + 1) % _lookAheadBuffer.Length;

        if (_lookAheadCount < _lookAheadBuffer.Length)
        {
            _lookAheadCount++;
            return 0.0f;
        }

        // After the write index advances, the slot it points to holds the oldest sample.
        var readIndex = _lookAheadWrite;
        var delayed = _lookAheadBuffer[readIndex];

        var futurePeak = EstimateFutureTruePeak();
        // Example: a peak of 1.2 against a limit of 0.9 gives a required gain of 0.75.
        var requiredGain = futurePeak > _truePeakLimitLinear
            ? _truePeakLimitLinear / futurePeak
            : 1.0f;

        // Attack is instant and release is linear. Example: a 50 ms release at 48 kHz adds 1/2400
        // per sample, so recovering from 0.5 to 1.0 takes 1200 samples, about 25 ms.
        if (requiredGain < _limiterGain)
        {
            _limiterGain = requiredGain;
        }
        else
        {
            _limiterGain = MathF.Min(requiredGain, _limiterGain + _limiterReleasePerSample);
        }

        // Bounded to ±1 even if the limiter gain still lets a sample above full scale.
        return Math.Clamp(delayed * _limiterGain, -1.0f, 1.0f);
    }

    /// <summary>
    /// Scans every slot by its physical index, not in time order, and checks magnitudes at the
    /// sample points and at the quarter points between neighbours. The last slot pairs with slot 0.
    /// This runs once per output sample, so a 5 ms buffer at 48 kHz costs 240 slots per sample.
    /// </summary>
    private float EstimateFutureTruePeak()
    {
        float peak = 0.0f;
        var count = _lookAheadCount;

        for (var index = 0; index < count; index++)
        {
            var current = _lookAheadBuffer[index];
            var absolute = MathF.Abs(current);
            if (absolute > peak)
            {
                peak = absolute;
            }

            var nextIndex = index + 1;
            if (nextIndex >= count)
            {
                nextIndex = 0;
            }

            var next = _lookAheadBuffer[nextIndex];
            var delta = next - current;
            var p25 = current + (0.25f * delta);
            var p50 = current + (0.50f * delta);
            var p75 = current + (0.75f * delta);

            peak = MathF.Max(peak, MathF.Abs(p25));
            peak = MathF.Max(peak, MathF.Abs(p50));
            peak = MathF.Max(peak, MathF.Abs(p75));
        }

        return peak;
    }

    /// <summary>
    /// Fields become NaN whenever the meter cannot give a value, for example before enough audio
    /// has arrived. The integrated value applies the absolute gate and the relative gate.
    /// </summary>
    private void UpdateLoudnessTelemetry_NoLock()
    {
        _lastMomentaryLufs = _lufsMeter.TryGetMomentaryLufs(out var momentary)
            ? momentary
            : double.NaN;

        _lastShortTermLufs = _lufsMeter.TryGetShortTermLufs(out var shortTerm)
            ? shortTerm
            : double.NaN;

        _lastIntegratedLufs = _lufsMeter.TryGetIntegratedLufs(
            _integratedAbsGateLufs,
            _integratedRelGateLu,
            out var integrated)
            ? integrated
            : double.NaN;
    }

    /// <summary>
    /// Manual mode snaps the gain with no smoothing. Dynamic mode uses momentary loudness, or
    /// short-term as a fallback, but only for a non-silent block measured at or above the floor.
    /// Example: target -14 LUFS and source -20 LUFS give +6 dB, clamped to MinGain..MaxGain.
    /// </summary>
    private void AdjustGainFromLoudness_NoLock(double blockSeconds, double blockRms)
    {
        // The source level is the meter reading plus this value, so output loudness becomes
        // reading + gain dB + compensation dB, which equals the target.
        var compensationDb = ToDb(_compensatoryGain);

        if (!_dynamicEnabled)
        {
            _targetGain = ManualTargetGain_NoLock();
            _currentGain = _targetGain;
            return;
        }

        // Compares the input level after compensatory gain with the RMS equivalent of the
        // measurement floor.
        var isSilent = blockRms * _compensatoryGain <= _silenceRmsThresholdLinear;
        var sourceAboveFloor = false;
        var measuredSourceLufs = double.NaN;

        var sourceMomentaryLufs = double.IsFinite(_lastMomentaryLufs)
            ? _lastMomentaryLufs + compensationDb
            : double.NaN;
        var sourceShortTermLufs = double.IsFinite(_lastShortTermLufs)
            ? _lastShortTermLufs + compensationDb
            : double.NaN;

        if (!isSilent && double.IsFinite(sourceMomentaryLufs) && sourceMomentaryLufs >= _measurementFloorLufs)
        {
            sourceAboveFloor = true;
            measuredSourceLufs = sourceMomentaryLufs;
        }
        else if (!isSilent && double.IsFinite(sourceShortTermLufs) && sourceShortTermLufs >= _measurementFloorLufs)
        {
            sourceAboveFloor = true;
            measuredSourceLufs = sourceShortTermLufs;
        }

        if (sourceAboveFloor)
        {
            _silenceDurationSeconds = 0.0;
            var desiredDb = _targetLufs - measuredSourceLufs;
            desiredDb = Math.Clamp(desiredDb, _minGainDb, _maxGainDb);
            _targetGain = ToLinear(desiredDb);
        }
        else
        {
            // During silence the gain is held until the hold time passes, then it drifts toward
            // -compensation dB, which brings the total gain to 0 dB. Example: 6 dB/s with 0.01 s
            // blocks moves 0.06 dB per block.
            _silenceDurationSeconds += blockSeconds;
            var holdSeconds = Math.Max(0.0, _silenceHoldMilliseconds / 1000.0);

            if (_silenceDurationSeconds >= holdSeconds)
            {
                var currentDb = ToDb(_currentGain);
                var maxDeltaDb = Math.Max(0.0, _driftReturnDbPerSecond) * blockSeconds;
                var desiredCurrentDb = Math.Clamp(-compensationDb, _minGainDb, _maxGainDb);
                var nextCurrentDb = MoveTowards(currentDb, desiredCurrentDb, maxDeltaDb);
                nextCurrentDb = Math.Clamp(nextCurrentDb, _minGainDb, _maxGainDb);
                _targetGain = ToLinear(nextCurrentDb);
            }
            else
            {
                // Holding the target at the current gain freezes leveling during short gaps.
                _targetGain = _currentGain;
            }
        }

        // Every dynamic path, drift included, still goes through the attack and release smoothing.
        _currentGain = SmoothGain(_currentGain, _targetGain, blockSeconds);
    }

    /// <summary>
    /// One-pole smoothing. A falling gain uses the attack time and a rising gain uses the release
    /// time. Example: a 0.01 s block with a 10 ms attack gives alpha = 1 - e^-1 ≈ 0.632.
    /// </summary>
    private double SmoothGain(double current, double target, double dtSeconds)
    {
        // Floors the step at 1 ms so a tiny block still moves the gain.
        dtSeconds = Math.Max(0.001, dtSeconds);

        var timeConstantSeconds = target < current
            ? Math.Max(_attackMilliseconds / 1000.0, 0.001)
            : Math.Max(_releaseMilliseconds / 1000.0, 0.001);

        var alpha = 1.0 - Math.Exp(-dtSeconds / timeConstantSeconds);
        return current + (target - current) * alpha;
    }

    /// <summary>
    /// Clamps every setting to the same ranges UpdateParameters uses, then rebuilds the derived
    /// values. It always reconfigures the meter without history, and resets the limiter only when
    /// the buffer length changes.
    /// </summary>
    private void RecomputeDerived_NoLock()
    {
        _targetLufs = Math.Clamp(_targetLufs, -36.0, -8.0);
        _minGainDb = Math.Clamp(_minGainDb, -60.0, 30.0);
        _maxGainDb = Math.Clamp(_maxGainDb, _minGainDb, 60.0);
        _manualGainDb = Math.Clamp(_manualGainDb, _minGainDb, _maxGainDb);
        _measurementFloorLufs = Math.Clamp(_measurementFloorLufs, -120.0, -20.0);
        _silenceHoldMilliseconds = Math.Clamp(_silenceHoldMilliseconds, 0.0, 20000.0);
        _driftReturnDbPerSecond = Math.Clamp(_driftReturnDbPerSecond, 0.0, 24.0);
        _momentaryWindowMs = Math.Clamp(_momentaryWindowMs, 200, 1000);
        _shortTermWindowMs = Math.Clamp(_shortTermWindowMs, 1000, 10000);
        _lufsStepWindowMs = Math.Clamp(_lufsStepWindowMs, 50, 500);
        _integratedAbsGateLufs = Math.Clamp(_integratedAbsGateLufs, -120.0, -20.0);
        _integratedRelGateLu = Math.Clamp(_integratedRelGateLu, 1.0, 20.0);
        _lookAheadMilliseconds = Math.Clamp(_lookAheadMilliseconds, 1.0, 30.0);
        _truePeakLimitDbtp = Math.Clamp(_truePeakLimitDbtp, -6.0, -0.1);
        _limiterReleaseMilliseconds = Math.Clamp(_limiterReleaseMilliseconds, 5.0, 2000.0);

        _manualGainLinear = ToLinear(_manualGainDb);
        _minGainLinear = ToLinear(_minGainDb);
        _maxGainLinear = ToLinear(_maxGainDb);
        // Example: a floor of -70 LUFS gives a mean square of 10^(-6.9309) ≈ 1.17e-7, so the RMS
        // threshold is about 3.4e-4.
        _silenceRmsThresholdLinear = Math.Sqrt(ToMeanSquareFromLufs(_measurementFloorLufs));
        _truePeakLimitLinear = (float)ToLinear(_truePeakLimitDbtp);

        // Example: 5 ms at 48000 Hz gives 240 samples.
        var lookAheadSamples = Math.Max(1, (int)Math.Round(_sampleRate * _lookAheadMilliseconds / 1000.0));
        if (_lookAheadBuffer.Length != lookAheadSamples)
        {
            _lookAheadBuffer = new float[lookAheadSamples];
            _lookAheadWrite = 0;
            _lookAheadCount = 0;
            _limiterGain = 1.0f;
        }

        var releaseSeconds = Math.Max(_limiterReleaseMilliseconds / 1000.0, 0.005);
        // Example: a 100 ms release at 48 kHz gives 1/4800 per sample.
        _limiterReleasePerSample = (float)(1.0 / (_sampleRate * releaseSeconds));
        _lufsMeter.Configure(_momentaryWindowMs, _shortTermWindowMs, _lufsStepWindowMs, preserveHistory: false);

        // Pulls both gains into a MinGain..MaxGain range that may be new.
        _targetGain = Math.Clamp(_targetGain, _minGainLinear, _maxGainLinear);
        _currentGain = Math.Clamp(_currentGain, _minGainLinear, _maxGainLinear);
        // With dynamic leveling off, gain snaps without smoothing to the manual value, as each
        // block sets it.
        if (!_dynamicEnabled)
        {
            _targetGain = ManualTargetGain_NoLock();
            _currentGain = _targetGain;
        }
    }

    /// <summary>
    /// The gain with dynamic leveling off: the manual value less the compensatory gain, within
    /// MinGain..MaxGain.
    /// </summary>
    private double ManualTargetGain_NoLock()
    {
        // Example: a manual gain of 2.0 with a compensatory gain of 2.0 gives 1.0, so the total
        // applied equals the manual value.
        return Math.Clamp(_manualGainLinear / _compensatoryGain, _minGainLinear, _maxGainLinear);
    }

    /// <summary>
    /// Amplitude dB: 6 dB is about 1.995.
    /// </summary>
    private static double ToLinear(double db)
    {
        return Math.Pow(10.0, db / 20.0);
    }

    /// <summary>
    /// Inputs at or below 1e-9 read as -180 dB rather than negative infinity.
    /// </summary>
    private static double ToDb(double linear)
    {
        var safe = Math.Max(1e-9, linear);
        return 20.0 * Math.Log10(safe);
    }

    private static double ToMeanSquareFromLufs(double lufs)
    {
        // Inverse of LUFS = -0.691 + 10·log10(mean square).
        return Math.Pow(10.0, (lufs + 0.691) / 10.0);
    }

    /// <summary>
    /// Steps by at most maxDelta without overshooting; a non-positive maxDelta leaves the value
    /// unchanged.
    /// </summary>
    private static double MoveTowards(double current, double target, double maxDelta)
    {
        if (maxDelta <= 0)
        {
            return current;
        }

        if (current < target)
        {
            return Math.Min(current + maxDelta, target);
        }

        return Math.Max(current - maxDelta, target);
    }

    /// <summary>
    /// Changes smaller than 0.0001 are ignored. Recorded values use one decimal, so a small change
    /// can show identical old and new text, such as -14.0dB for both.
    /// </summary>
    private static void ApplyDbChange(string name, double? value, ref double field, double min, double max, List<RuntimeSettingChange> changes)
    {
        if (!value.HasValue)
        {
            return;
        }

        var clamped = Math.Clamp(value.Value, min, max);
        if (Math.Abs(clamped - field) < 0.0001)
        {
            return;
        }

        changes.Add(new RuntimeSettingChange(name, $"{field:F1}dB", $"{clamped:F1}dB"));
        field = clamped;
    }

    /// <summary>
    /// Same as ApplyDbChange, but recorded values are rounded to whole milliseconds.
    /// </summary>
    private static void ApplyMsChange(string name, double? value, ref double field, double min, double max, List<RuntimeSettingChange> changes)
    {
        if (!value.HasValue)
        {
            return;
        }

        var clamped = Math.Clamp(value.Value, min, max);
        if (Math.Abs(clamped - field) < 0.0001)
        {
            return;
        }

        changes.Add(new RuntimeSettingChange(name, $"{field:F0}ms", $"{clamped:F0}ms"));
        field = clamped;
    }

    /// <summary>
    /// Clamps, then records and assigns only when the integer actually changes.
    /// </summary>
    private static void ApplyIntChange(string name, int? value, ref int field, int min, int max, List<RuntimeSettingChange> changes)
    {
        if (!value.HasValue)
        {
            return;
        }

        var clamped = Math.Clamp(value.Value, min, max);
        if (clamped == field)
        {
            return;
        }

        changes.Add(new RuntimeSettingChange(name, $"{field}", $"{clamped}"));
        field = clamped;
    }

    /// <summary>
    /// No clamping; records only a real flip.
    /// </summary>
    private static void ApplyBoolChange(string name, bool? value, ref bool field, List<RuntimeSettingChange> changes)
    {
        if (!value.HasValue)
        {
            return;
        }

        var next = value.Value;
        if (next == field)
        {
            return;
        }

        changes.Add(new RuntimeSettingChange(name, field ? "true" : "false", next ? "true" : "false"));
        field = next;
    }
}
