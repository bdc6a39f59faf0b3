/*
 * Keeps the last 2048 mono samples in a ring buffer and, on each Analyze call, turns them into 24
 * log-spaced band levels between 35 Hz and 18 kHz. Until 2048 samples have arrived, it returns all
 * zeros. After that, the buffer is read from oldest to newest, Hann-windowed and passed through
 * NAudio's FFT. Band magnitudes are converted to dB, scaled from 0 to 1 against a -120 dB floor
 * and then shaped by a power of 0.6. Bin frequencies always assume 48000 Hz input.
 */
using NAudio.Dsp;

namespace SpotifyJukeboxAgent.Audio.AudioProcessing;

internal sealed class SpectrumAnalyzer
{
    private const int SampleRate = 48000;
    private const int FftSize = 2048;
    /// <summary>
    /// This must equal log2 of FftSize (2^11 = 2048) for the FFT call.
    /// </summary>
    private const int FftExponent = 11;

    private const int LogBandCount = 24;
    private const float MinFrequencyHz = 35f;
    private const float MaxFrequencyHz = 18000f;
    private const float NoiseFloorDb = -120f;

    private int _ringWriteIndex;
    private bool _ringFilled;

    private readonly float[] _ring = new float[FftSize];
    private readonly float[] _window = new float[FftSize];
    private readonly Complex[] _fft = new Complex[FftSize];

    public SpectrumAnalyzer()
    {
        for (var i = 0; i < FftSize; i++)
        {
            // A Hann window; dividing by FftSize - 1 makes both end samples exactly zero.
            _window[i] = 0.5f * (1f - MathF.Cos((2f * MathF.PI * i) / (FftSize - 1)));
        }
    }

    public void Reset()
    {
        Array.Clear(_ring);
        _ringWriteIndex = 0;
        _ringFilled = false;
    }

    public float[] Analyze(ReadOnlySpan<float> monoSamples)
    {
        for (var i = 0; i < monoSamples.Length; i++)
        {
            _ring[_ringWriteIndex] = monoSamples[i];
            _ringWriteIndex++;
            if (_ringWriteIndex >= FftSize)
            {
                _ringWriteIndex = 0;
                _ringFilled = true;
            }
        }

        var bands = new float[LogBandCount];
        if (_ringFilled is false)
        {
            return bands;
        }

        // The write index points at the slot that will be overwritten next, which is the oldest
        // sample, so the FFT input runs in time order.
        var tail = _ringWriteIndex;
        for (var i = 0; i < FftSize; i++)
        {
            _fft[i].X = _ring[tail] * _window[i];
            _fft[i].Y = 0f;
            tail++;
            if (tail >= FftSize)
            {
                tail = 0;
            }
        }

        FastFourierTransform.FFT(forward: true, m: FftExponent, data: _fft);

        var halfBins = FftSize / 2;
        var maxFrequencyClamped = MathF.Min(MaxFrequencyHz, (SampleRate / 2f) - 1f);
        var frequencyRatio = maxFrequencyClamped / MinFrequencyHz;
        for (var bandIndex = 0; bandIndex < LogBandCount; bandIndex++)
        {
            var t0 = bandIndex / (float)LogBandCount;
            var t1 = (bandIndex + 1) / (float)LogBandCount;

            var f0 = MinFrequencyHz * MathF.Pow(frequencyRatio, t0);
            var f1 = MinFrequencyHz * MathF.Pow(frequencyRatio, t1);

            // Band 0 spans 35 to about 45.4 Hz, which maps to bins 1 to 2, a single bin. Bin 0
            // (DC) is always skipped, and each band gets at least one bin, so count is never zero.
            var startBin = Math.Clamp(FrequencyToBin(f0), 1, halfBins - 1);
            var endBin = Math.Clamp(FrequencyToBin(f1), startBin + 1, halfBins);

            var energySum = 0f;
            var count = 0;
            for (var bin = startBin; bin < endBin; bin++)
            {
                var real = _fft[bin].X;
                var imaginary = _fft[bin].Y;
                // NAudio's forward FFT already divides by FftSize, so doubling gives the one-sided
                // amplitude.
                var magnitude = MathF.Sqrt((real * real) + (imaginary * imaginary)) * 2f;
                energySum += magnitude;
                count++;
            }

            var average = count > 0 ? energySum / count : 0f;
            // The 1e-9 offset turns silence into about -180 dB instead of negative infinity, and
            // the clamp then maps it to 0.
            var db = 20f * MathF.Log10(average + 1e-9f);
            // For example, -60 dB becomes (−60 + 120) / 120 = 0.5, and 0.5 raised to 0.6 gives
            // about 0.66.
            var normalized = Math.Clamp((db - NoiseFloorDb) / -NoiseFloorDb, 0f, 1f);
            bands[bandIndex] = MathF.Pow(normalized, 0.6f);
        }

        return bands;
    }

    private static int FrequencyToBin(float hz)
    {
        return (int)MathF.Round(hz / SampleRate * FftSize);
    }
}
