/*
 * Measures loudness in LUFS from a stream of mono samples. Each sample passes through a two-stage
 * biquad filter and is squared. The square feeds two ring buffers with running sums, one for the
 * momentary window and one for the short-term window. Once the momentary window is full, its mean
 * square is appended to a block list every step interval. TryGetIntegratedLufs applies an absolute
 * gate and then a relative gate to those blocks. Configure can be called later to change window
 * sizes, and it clears the sample windows and the filter state when the sizes change.
 */
namespace SpotifyJukeboxAgent.Audio.AudioProcessing;

internal sealed class LufsMeter
{
    private const double LoudnessOffset = -0.691d;
    /// <summary>
    /// The floor keeps Log10 away from zero: 1e-12 maps to -120.691 LUFS, below the lowest allowed
    /// absolute gate of -120, so silent blocks never pass the absolute gate.
    /// </summary>
    private const double MinEnergy = 1e-12d;

    private readonly KWeightingFilter _kWeightingFilter;

    private int _momentaryWindowSamples;
    private int _shortTermWindowSamples;
    private int _stepSamples;

    /// <summary>
    /// Squared filtered samples, kept as ring buffers; the matching sums are updated on every push
    /// so readings need no rescan of the window.
    /// </summary>
    private double[] _momentarySquares;
    private double[] _shortTermSquares;

    private int _momentaryIndex;
    private int _shortTermIndex;
    private int _momentaryCount;
    private int _shortTermCount;
    private double _momentarySum;
    private double _shortTermSum;

    private int _samplesSinceStep;
    /// <summary>
    /// Holds one mean-square value per step; entries are only ever removed by clearing the whole
    /// list.
    /// </summary>
    private readonly List<double> _integratedBlockEnergies = [];

    public LufsMeter(
        int sampleRate,
        int momentaryWindowMs = 400,
        int shortTermWindowMs = 3000,
        int stepWindowMs = 100)
    {
        _kWeightingFilter = new KWeightingFilter(sampleRate);
        // Empty arrays keep the fields non-null until Configure allocates buffers of the real
        // size.
        _momentarySquares = [];
        _shortTermSquares = [];
        Configure(momentaryWindowMs, shortTermWindowMs, stepWindowMs, preserveHistory: false);
    }

    public void Configure(
        int momentaryWindowMs,
        int shortTermWindowMs,
        int stepWindowMs,
        bool preserveHistory)
    {
        // Out-of-range requests are pulled into range; for example, 100 ms becomes 200 ms and a
        // 20000 ms short-term window becomes 10000 ms.
        var normalizedMomentaryMs = Math.Clamp(momentaryWindowMs, 200, 1000);
        var normalizedShortTermMs = Math.Clamp(shortTermWindowMs, 1000, 10000);
        var normalizedStepMs = Math.Clamp(stepWindowMs, 50, 500);

        var sampleRate = _kWeightingFilter.SampleRate;
        var newMomentarySamples = Math.Max(1, (int)Math.Round(sampleRate * normalizedMomentaryMs / 1000d));
        // At 48000 Hz the defaults give 19200 momentary, 144000 short-term and 4800 step samples;
        // the short-term window is never allowed to be smaller than the momentary one.
        var newShortTermSamples = Math.Max(newMomentarySamples, (int)Math.Round(sampleRate * normalizedShortTermMs / 1000d));
        var newStepSamples = Math.Max(1, (int)Math.Round(sampleRate * normalizedStepMs / 1000d));

        var shouldResize = newMomentarySamples != _momentaryWindowSamples ||
                           newShortTermSamples != _shortTermWindowSamples ||
                           newStepSamples != _stepSamples;
        // If the sample counts are unchanged, nothing is reset, so preserveHistory has no effect
        // in this case.
        if (shouldResize is false)
        {
            return;
        }

        _momentaryWindowSamples = newMomentarySamples;
        _shortTermWindowSamples = newShortTermSamples;
        _stepSamples = newStepSamples;

        // Fresh buffers discard the old samples, so momentary and short-term readings stay
        // unavailable until the windows refill.
        _momentarySquares = new double[_momentaryWindowSamples];
        _shortTermSquares = new double[_shortTermWindowSamples];
        if (preserveHistory is false)
        {
            _integratedBlockEnergies.Clear();
        }
        ResetState(keepIntegratedHistory: preserveHistory);
    }

    public void Reset()
    {
        ResetState(keepIntegratedHistory: false);
        _integratedBlockEnergies.Clear();
    }

    public void PushSample(float sample)
    {
        // The filter keeps state across calls, so samples must be pushed in stream order.
        var filtered = _kWeightingFilter.Process(sample);
        var square = filtered * filtered;

        PushMomentary(square);
        PushShortTerm(square);

        _samplesSinceStep++;
        // With the 48 kHz defaults, the first block is added at sample 19200 and then one every
        // 4800 samples, so each 400 ms block overlaps the previous one by 300 ms.
        if (_samplesSinceStep < _stepSamples || _momentaryCount < _momentaryWindowSamples)
        {
            return;
        }

        _samplesSinceStep = 0;
        _integratedBlockEnergies.Add(_momentarySum / _momentaryWindowSamples);
    }

    public bool TryGetMomentaryLufs(out double lufs)
    {
        if (_momentaryCount < _momentaryWindowSamples)
        {
            lufs = double.NaN;
            return false;
        }

        // Divides by the full window length, which equals the count here because of the check
        // above.
        lufs = ToLufs(_momentarySum / _momentaryWindowSamples);
        return true;
    }

    public bool TryGetShortTermLufs(out double lufs)
    {
        if (_shortTermCount < _shortTermWindowSamples)
        {
            lufs = double.NaN;
            return false;
        }

        lufs = ToLufs(_shortTermSum / _shortTermWindowSamples);
        return true;
    }

    public bool TryGetIntegratedLufs(double absoluteGateLufs, double relativeGateLu, out double lufs)
    {
        if (_integratedBlockEnergies.Count == 0)
        {
            lufs = double.NaN;
            return false;
        }

        // Out-of-range gates are clamped; for example, a -150 absolute gate becomes -120 and a
        // relative gate of 0.5 LU becomes 1.
        var normalizedAbsoluteGate = Math.Clamp(absoluteGateLufs, -120.0d, -20.0d);
        var normalizedRelativeGate = Math.Clamp(relativeGateLu, 1.0d, 20.0d);

        var absolutePassed = new List<double>(_integratedBlockEnergies.Count);
        foreach (var energy in _integratedBlockEnergies)
        {
            var blockLufs = ToLufs(energy);
            if (blockLufs >= normalizedAbsoluteGate)
            {
                absolutePassed.Add(energy);
            }
        }

        if (absolutePassed.Count == 0)
        {
            lufs = double.NaN;
            return false;
        }

        // The energies are averaged before conversion, not the LUFS values. For blocks at -20 and
        // -40 LUFS with gates -70 and 10, the ungated value is about -22.96. The threshold is then
        // about -32.96, so only the -20 block remains and the result is -20.
        var ungatedLufs = ToLufs(absolutePassed.Average());
        var relativeThreshold = Math.Max(
            normalizedAbsoluteGate,
            ungatedLufs - normalizedRelativeGate);

        var relativePassed = new List<double>(absolutePassed.Count);
        foreach (var energy in absolutePassed)
        {
            var blockLufs = ToLufs(energy);
            if (blockLufs >= relativeThreshold)
            {
                relativePassed.Add(energy);
            }
        }

        // If the relative gate removes every block, the ungated value is returned instead of
        // failing.
        if (relativePassed.Count == 0)
        {
            lufs = ungatedLufs;
            return true;
        }

        lufs = ToLufs(relativePassed.Average());
        return true;
    }

    private void PushMomentary(double square)
    {
        if (_momentaryCount < _momentaryWindowSamples)
        {
            // During the fill phase, nothing is subtracted because the slot being written holds no
            // real sample yet.
            _momentarySquares[_momentaryIndex] = square;
            _momentarySum += square;
            _momentaryCount++;
            _momentaryIndex = (_momentaryIndex + 1) % _momentaryWindowSamples;
            return;
        }

        // Once the buffer is full, the slot at the index holds the oldest square, which leaves the
        // sum as the new one enters.
        var removed = _momentarySquares[_momentaryIndex];
        _momentarySquares[_momentaryIndex] = square;
        _momentarySum += square - removed;
        _momentaryIndex = (_momentaryIndex + 1) % _momentaryWindowSamples;
    }

    private void PushShortTerm(double square)
    {
        if (_shortTermCount < _shortTermWindowSamples)
        {
            _shortTermSquares[_shortTermIndex] = square;
            _shortTermSum += square;
            _shortTermCount++;
            _shortTermIndex = (_shortTermIndex + 1) % _shortTermWindowSamples;
            return;
        }

        var removed = _shortTermSquares[_shortTermIndex];
        _shortTermSquares[_shortTermIndex] = square;
        _shortTermSum += square - removed;
        _shortTermIndex = (_shortTermIndex + 1) % _shortTermWindowSamples;
    }

    private void ResetState(bool keepIntegratedHistory)
    {
        Array.Clear(_momentarySquares);
        Array.Clear(_shortTermSquares);

        _momentaryIndex = 0;
        _shortTermIndex = 0;
        _momentaryCount = 0;
        _shortTermCount = 0;
        _momentarySum = 0.0d;
        _shortTermSum = 0.0d;

        _samplesSinceStep = 0;

        if (keepIntegratedHistory is false)
        {
            _integratedBlockEnergies.Clear();
        }

        // Clearing the filter's delay state keeps a jump from earlier audio from leaking into the
        // fresh windows.
        _kWeightingFilter.Reset();
    }

    private static double ToLufs(double meanSquare)
    {
        var safeMeanSquare = Math.Max(MinEnergy, meanSquare);
        // A mean square of 1.0 gives -0.691 LUFS, and each tenfold drop in mean square subtracts
        // 10.
        return LoudnessOffset + (10.0d * Math.Log10(safeMeanSquare));
    }

    private sealed class KWeightingFilter
    {
        private readonly BiquadFilter _highShelf;
        private readonly BiquadFilter _highPass;

        public int SampleRate { get; }

        public KWeightingFilter(int sampleRate)
        {
            // Rates below 8000 are raised to 8000; Configure sizes its windows from this adjusted
            // value.
            SampleRate = Math.Max(8_000, sampleRate);

            // BS.1770 reference coefficients at 48 kHz.
            if (SampleRate == 48_000)
            {
                _highShelf = new BiquadFilter(
                    b0: 1.53512485958697d,
                    b1: -2.69169618940638d,
                    b2: 1.19839281085285d,
                    a1: -1.69065929318241d,
                    a2: 0.73248077421585d);
                _highPass = new BiquadFilter(
                    b0: 1.0d,
                    b1: -2.0d,
                    b2: 1.0d,
                    a1: -1.99004745483398d,
                    a2: 0.99007225036621d);
                return;
            }

            // For other sample rates the filter path is bypassed.
            _highShelf = BiquadFilter.Identity();
            _highPass = BiquadFilter.Identity();
        }

        /// <summary>
        /// The high shelf runs first and its output feeds the high pass.
        /// </summary>
        public double Process(float sample)
        {
            var shelf = _highShelf.Process(sample);
            return _highPass.Process(shelf);
        }

        public void Reset()
        {
            _highShelf.Reset();
            _highPass.Reset();
        }
    }

    private sealed class BiquadFilter
    {
        private readonly double _b0;
        private readonly double _b1;
        private readonly double _b2;
        private readonly double _a1;
        private readonly double _a2;

        private double _z1;
        private double _z2;

        public BiquadFilter(double b0, double b1, double b2, double a1, double a2)
        {
            _b0 = b0;
            _b1 = b1;
            _b2 = b2;
            _a1 = a1;
            _a2 = a2;
        }

        /// <summary>
        /// With b0 = 1 and every other coefficient zero, the output equals the input and both delay
        /// terms stay zero.
        /// </summary>
        public static BiquadFilter Identity()
        {
            return new BiquadFilter(
                b0: 1.0d,
                b1: 0.0d,
                b2: 0.0d,
                a1: 0.0d,
                a2: 0.0d);
        }

        public double Process(double input)
        {
            // Transposed direct form II with a0 taken as 1; _z1 and _z2 carry the feed-forward and
            // feedback terms into the next call.
            var output = (_b0 * input) + _z1;
            _z1 = (_b1 * input) - (_a1 * output) + _z2;
            _z2 = (_b2 * input) - (_a2 * output);
            return output;
        }

        public void Reset()
        {
            _z1 = 0.0d;
            _z2 = 0.0d;
        }
    }
}
