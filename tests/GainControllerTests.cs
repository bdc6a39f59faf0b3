/*
 * Tests GainController by feeding it sine tones from TestSupport in 10 ms blocks, then checking
 * output level, loudness meters, gain and settings patches. Run works on a copy, so the input
 * stays available for comparison. NewController shortens release to 200 ms so that leveling
 * settles within a few seconds.
 */
using SpotifyJukeboxAgent.Audio.AudioProcessing;
using SpotifyJukeboxAgent.Configuration;
using static SpotifyJukeboxAgent.Tests.TestSupport;

namespace SpotifyJukeboxAgent.Tests;

/// <summary>
/// A 1 kHz sine's loudness in LUFS equals its RMS level in dBFS, so tones give exact targets.
/// </summary>
public class GainControllerTests
{
    /// <summary>
    /// 10^(-30/20); a sine's RMS is 3 dB under its peak, so this tone is -33 dBFS RMS, or -33 LUFS.
    /// </summary>
    private const double Minus30DbPeak = 0.0316227766;

    private static GainController NewController(Action<LufsSettings>? configure = null)
    {
        var settings = new LufsSettings { ReleaseMilliseconds = 200 };
        configure?.Invoke(settings);
        return new GainController(settings);
    }

    private static float[] Run(GainController gain, float[] input)
    {
        var output = (float[])input.Clone();
        // 480 samples is 10 ms at the 48 kHz rate that LastSecond assumes; the last block is
        // shorter when the length is not a multiple of 480.
        for (var i = 0; i < output.Length; i += 480)
        {
            gain.Process(output.AsSpan(i, Math.Min(480, output.Length - i)));
        }

        return output;
    }

    private static ReadOnlySpan<float> LastSecond(float[] samples) => samples.AsSpan(samples.Length - 48000);

    [Fact]
    public void SteadyToneIsLeveledToTheTargetAndMetered()
    {
        var gain = NewController();
        Run(gain, Sine(1000, Minus30DbPeak, 0.3));
        Assert.Null(gain.MomentaryLufs);

        var output = Run(gain, Sine(1000, Minus30DbPeak, 5.7));
        Assert.InRange(RmsDb(LastSecond(output)), -18.3, -17.7);
        // The meters read the input at -33 LUFS while the output sits at -18, so the leveling gain
        // is +15 dB.
        Assert.InRange(gain.MomentaryLufs!.Value, -33.2, -32.8);
        Assert.InRange(gain.ShortTermLufs!.Value, -33.2, -32.8);
        Assert.InRange(gain.CurrentGainDb, 14.7, 15.3);

        // A compensation of +6 dB counts as already applied: the leveling gain drops by as much.
        gain.SetCompensatoryGain(2.0);
        output = Run(gain, Sine(1000, Minus30DbPeak, 3));
        Assert.InRange(RmsDb(LastSecond(output)), -18.3, -17.7);
        // 20·log10(2) is about 6 dB, so the leveling gain falls to about 9 dB while the total
        // stays near 15.
        Assert.InRange(gain.CurrentTotalGainDb, 14.7, 15.3);
    }

    [Fact]
    public void IntegratedLoudnessGatesQuietPassages()
    {
        var gain = NewController();
        Run(gain, Sine(1000, Minus30DbPeak, 4));
        // Dividing by 31.6 lowers the tone by 30 dB, to -63 LUFS.
        Run(gain, Sine(1000, Minus30DbPeak / 31.6, 4));
        // The -63 LUFS passage sits 30 LU below the rest and falls under the relative gate.
        Assert.InRange(gain.IntegratedLufs!.Value, -33.5, -32.5);

        var quiet = NewController();
        Run(quiet, Sine(1000, Minus30DbPeak / 31.6, 1));
        Assert.InRange(quiet.IntegratedLufs!.Value, -63.5, -62.5);
        quiet.UpdateParameters(new RuntimeAudioSettingsPatch { IntegratedAbsoluteGateLufs = -60 });
        Run(quiet, Sine(1000, Minus30DbPeak / 31.6, 0.1));
        // With the absolute gate raised to -60 LUFS, every block of the -63 LUFS tone is gated out
        // and no value remains.
        Assert.Null(quiet.IntegratedLufs);
    }

    [Fact]
    public void LimiterHoldsTheTruePeakLimit()
    {
        var gain = NewController(settings => settings.TargetLufs = -8);
        var output = Run(gain, Sine(997, 0.99, 3));
        // Max covers all three seconds, including the start before leveling settles; 0.8913 is
        // 10^(-1/20), so the peak must stay at or under -1 dB.
        var peak = output.Max(Math.Abs);
        Assert.InRange(peak, 0.85, 0.8913);
    }

    [Fact]
    public void ManualModeAppliesTheManualGainCompensationIncluded()
    {
        var gain = NewController(settings =>
        {
            settings.DynamicEnabled = false;
            settings.ManualGainDb = 6;
        });
        gain.SetCompensatoryGain(2.0);
        var input = Sine(1000, Minus30DbPeak, 1.2);
        var output = Run(gain, input);
        // The +6 dB compensation is counted inside the manual 6 dB, so the output gains 6 dB, not
        // 12.
        Assert.InRange(RmsDb(LastSecond(output)) - RmsDb(LastSecond(input)), 5.95, 6.05);
        Assert.InRange(gain.CurrentTotalGainDb, 5.95, 6.05);
    }

    [Fact]
    public void SilenceHoldsTheGainThenDriftsBack()
    {
        var gain = NewController();
        Run(gain, Sine(1000, Minus30DbPeak, 5));
        var leveled = gain.CurrentGainDb;

        Run(gain, new float[48000]);
        Assert.InRange(gain.CurrentGainDb, leveled - 0.05, leveled + 0.05);

        // The hold of 1.2 s ends, then the gain returns toward 0 dB, at most 1.5 dB/s.
        Run(gain, new float[(int)(2.2 * 48000)]);
        // 3.2 s of silence leaves 2 s after the hold; at 1.5 dB/s that allows at most 3 dB of
        // drift.
        Assert.InRange(gain.CurrentGainDb, leveled - 3.0, leveled - 0.2);
    }

    [Fact]
    public void PatchesAreClampedAndListedAsChanges()
    {
        var gain = NewController();
        // -50 is clamped to -36 and 5000 ms to 1000. MinGain 20 is kept, so MaxGain 10 is set and
        // then raised to 20, which shows as a second MaxGain change listed in order.
        var changes = gain.UpdateParameters(new RuntimeAudioSettingsPatch { TargetLufs = -50, MinGainDb = 20, MaxGainDb = 10, MomentaryWindowMs = 5000 });
        Assert.Equal(
            [
                new RuntimeSettingChange("TargetLufs", "-18.0dB", "-36.0dB"),
                new RuntimeSettingChange("MinGain", "-60.0dB", "20.0dB"),
                new RuntimeSettingChange("MaxGain", "60.0dB", "10.0dB"),
                new RuntimeSettingChange("MomentaryWindowMs", "400", "1000"),
                new RuntimeSettingChange("MaxGain", "10.0dB", "20.0dB"),
            ],
            changes);
        var snapshot = gain.GetSnapshot();
        Assert.Equal((-36.0, 20.0, 20.0, 1000), (snapshot.TargetLufs, snapshot.MinGainDb, snapshot.MaxGainDb, snapshot.MomentaryWindowMs));

        Assert.Empty(gain.UpdateParameters(new RuntimeAudioSettingsPatch { TargetLufs = -36 }));
        Assert.Empty(gain.UpdateParameters(new RuntimeAudioSettingsPatch()));
    }
}
