using System.Diagnostics;
using System.Runtime.InteropServices;
using SpotifyJukeboxAgent.Audio.AudioProcessing;
using SpotifyJukeboxAgent.Configuration;
using static SpotifyJukeboxAgent.Audio.Native.ProcessLoopbackNative;

namespace SpotifyJukeboxAgent.Audio;

/// <summary>
/// Captures the music player's process tree through process loopback, as 48 kHz stereo float,
/// levels it and hands it on as interleaved stereo 16-bit PCM.
/// The GainController measures and levels one channel, so the stereo frames pass through it as
/// their mid signal (L+R)/2: the ratio of its output to the mid it received, which its limiter
/// delays by the look-ahead, is the one gain applied to both channels, delayed alike.
/// </summary>
public sealed class WasapiLoopbackCaptureService : IAudioCaptureService
{
    /// <summary>
    /// The music player's process name, which the volume control and detection look up too.
    /// </summary>
    internal const string PlayerProcessName = "Spotify";
    private const int SampleRate = 48000;
    private const int Channels = 2;
    /// <summary>
    /// Frames of history kept for the delayed channels; far more than the longest look-ahead plus
    /// one device buffer.
    /// </summary>
    private const int HistoryFrames = 1 << 16;
    private const long BufferDuration100Ns = 2_000_000;
    private const int WaitMilliseconds = 10;

    private readonly GainController _gain;
    private readonly SpectrumAnalyzer _spectrum = new();
    private readonly object _gate = new();
    private readonly float[] _historyLeft = new float[HistoryFrames];
    private readonly float[] _historyRight = new float[HistoryFrames];
    private readonly float[] _historyMid = new float[HistoryFrames];
    private long _framesSeen;
    private float _lastGain;
    /// <summary>
    /// How many samples GainController's limiter holds back: its look-ahead length minus one.
    /// </summary>
    private volatile int _limiterDelay;

    private Thread? _thread;
    private volatile bool _stopRequested;
    private IAudioClient? _audioClient;
    private IAudioCaptureClient? _captureClient;
    private Process? _process;
    private float _latestPeak;
    private float[] _latestSpectrum = Array.Empty<float>();

    public event Action<ReadOnlyMemory<short>>? PcmSamplesAvailable;
    public event Action? ProcessLost;

    public WasapiLoopbackCaptureService(LufsSettings settings)
    {
        _gain = new GainController(settings);
        UpdateLimiterDelay();
    }

    public bool IsCapturing
    {
        get
        {
            lock (_gate)
            {
                return _captureClient is not null;
            }
        }
    }

    public string CurrentSourceDescription
    {
        get
        {
            lock (_gate)
            {
                return _captureClient is not null && _process is not null
                    ? $"{PlayerProcessName} (PID {_process.Id})"
                    : "Aucune source capturee";
            }
        }
    }

    public float LatestPeak => Volatile.Read(ref _latestPeak);

    public IReadOnlyList<float> LatestSpectrum => Volatile.Read(ref _latestSpectrum);

    public void SetCompensatoryGain(float gainLinear) => _gain.SetCompensatoryGain(gainLinear);

    public IReadOnlyList<RuntimeSettingChange> UpdateRuntimeSettings(RuntimeAudioSettingsPatch patch)
    {
        var changes = _gain.UpdateParameters(patch);
        UpdateLimiterDelay();
        return changes;
    }

    private void UpdateLimiterDelay()
    {
        var lookAheadSamples = Math.Max(1, (int)Math.Round(SampleRate * _gain.GetSnapshot().LookAheadMs / 1000.0));
        _limiterDelay = lookAheadSamples - 1;
    }

    public RuntimeAudioSettingsSnapshot GetRuntimeSettingsSnapshot()
        => _gain.GetSnapshot() with { CurrentGainDb = _gain.CurrentTotalGainDb, MomentaryLufs = _gain.MomentaryLufs };

    public void Start()
    {
        lock (_gate)
        {
            if (_captureClient is not null)
            {
                return;
            }

            var process = FindPlayerProcess()
                ?? throw new InvalidOperationException($"No {PlayerProcessName} process is running: start the music player before streaming.");
            try
            {
                _audioClient = ActivateProcessLoopback(process.Id);
                _captureClient = InitializeCapture(_audioClient);
            }
            catch
            {
                ReleaseCom_NoLock();
                process.Dispose();
                throw;
            }

            _process = process;
            _stopRequested = false;
            _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "Process loopback capture" };
            _thread.Start();
            Console.WriteLine($"[Capture] Capturing {PlayerProcessName} (PID {process.Id}) and its child processes.");
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            _stopRequested = true;
            thread = _thread;
            _thread = null;
        }

        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }

        lock (_gate)
        {
            ReleaseCom_NoLock();
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// The oldest process of that name is the root of the player's process tree.
    /// </summary>
    private static Process? FindPlayerProcess()
    {
        var processes = Process.GetProcessesByName(PlayerProcessName).OrderBy(StartTimeOrMax).ToList();
        foreach (var other in processes.Skip(1))
        {
            other.Dispose();
        }

        return processes.FirstOrDefault();
    }

    private static DateTime StartTimeOrMax(Process process)
    {
        try
        {
            return process.StartTime;
        }
        catch (Exception)
        {
            return DateTime.MaxValue;
        }
    }

    private static IAudioClient ActivateProcessLoopback(int processId)
    {
        var activationParams = new AUDIOCLIENT_ACTIVATION_PARAMS
        {
            ActivationType = AUDIOCLIENT_ACTIVATION_TYPE.ProcessLoopback,
            ProcessLoopbackParams = new AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
            {
                TargetProcessId = (uint)processId,
                ProcessLoopbackMode = PROCESS_LOOPBACK_MODE.IncludeTargetProcessTree
            }
        };

        var paramsSize = Marshal.SizeOf<AUDIOCLIENT_ACTIVATION_PARAMS>();
        var paramsPtr = Marshal.AllocHGlobal(paramsSize);
        var propVariantPtr = Marshal.AllocHGlobal(Marshal.SizeOf<PROPVARIANT>());
        try
        {
            Marshal.StructureToPtr(activationParams, paramsPtr, false);
            Marshal.StructureToPtr(new PROPVARIANT { vt = VT_BLOB, cbSize = paramsSize, pBlobData = paramsPtr }, propVariantPtr, false);

            var handler = new ActivationHandler();
            var iid = IID_IAudioClient;
            ActivateAudioInterfaceAsync(VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK, ref iid, propVariantPtr, handler, out var operation);
            if (!handler.Completed.Wait(TimeSpan.FromSeconds(5)))
            {
                throw new TimeoutException("Process loopback activation did not complete.");
            }

            Marshal.ThrowExceptionForHR(operation.GetActivateResult(out var activateResult, out var activated));
            Marshal.ThrowExceptionForHR(activateResult);
            return (IAudioClient)activated;
        }
        finally
        {
            Marshal.FreeHGlobal(propVariantPtr);
            Marshal.FreeHGlobal(paramsPtr);
        }
    }

    /// <summary>
    /// Process loopback has no mix format, so the capture asks for its own: 48 kHz stereo float.
    /// </summary>
    private static IAudioCaptureClient InitializeCapture(IAudioClient audioClient)
    {
        var format = new WAVEFORMATEX
        {
            wFormatTag = WAVE_FORMAT_IEEE_FLOAT,
            nChannels = Channels,
            nSamplesPerSec = SampleRate,
            wBitsPerSample = 32,
            nBlockAlign = Channels * 4,
            nAvgBytesPerSec = SampleRate * Channels * 4,
            cbSize = 0
        };

        var formatPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WAVEFORMATEX>());
        try
        {
            Marshal.StructureToPtr(format, formatPtr, false);
            Marshal.ThrowExceptionForHR(audioClient.Initialize(
                AUDCLNT_SHAREMODE_SHARED,
                AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK,
                BufferDuration100Ns,
                0,
                formatPtr,
                IntPtr.Zero));
        }
        finally
        {
            Marshal.FreeHGlobal(formatPtr);
        }

        var iid = IID_IAudioCaptureClient;
        Marshal.ThrowExceptionForHR(audioClient.GetService(ref iid, out var capturePtr));
        try
        {
            return (IAudioCaptureClient)Marshal.GetObjectForIUnknown(capturePtr);
        }
        finally
        {
            Marshal.Release(capturePtr);
        }
    }

    private void CaptureLoop()
    {
        IAudioClient audioClient;
        IAudioCaptureClient captureClient;
        Process process;
        lock (_gate)
        {
            audioClient = _audioClient!;
            captureClient = _captureClient!;
            process = _process!;
        }

        var lost = false;
        // The event may never be signalled, so each wait ends after a short timeout and the
        // buffer is read anyway.
        using var bufferReady = new AutoResetEvent(false);
        try
        {
            Marshal.ThrowExceptionForHR(audioClient.SetEventHandle(bufferReady.SafeWaitHandle.DangerousGetHandle()));
            Marshal.ThrowExceptionForHR(audioClient.Start());
            var samples = new float[SampleRate * Channels];
            var lastExitCheck = Stopwatch.StartNew();
            while (!_stopRequested)
            {
                bufferReady.WaitOne(WaitMilliseconds);
                if (lastExitCheck.ElapsedMilliseconds >= 500)
                {
                    lastExitCheck.Restart();
                    process.Refresh();
                    if (process.HasExited)
                    {
                        Console.WriteLine("[Capture] The captured process has exited.");
                        lost = true;
                        break;
                    }
                }

                var hr = captureClient.GetNextPacketSize(out var packetFrames);
                while (hr >= 0 && packetFrames > 0 && !_stopRequested)
                {
                    hr = captureClient.GetBuffer(out var data, out var frames, out var flags, out _, out _);
                    if (hr < 0)
                    {
                        break;
                    }

                    var count = (int)Math.Min(frames * Channels, (uint)samples.Length);
                    if ((flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == IntPtr.Zero)
                    {
                        Array.Clear(samples, 0, count);
                    }
                    else
                    {
                        Marshal.Copy(data, samples, 0, count);
                    }

                    captureClient.ReleaseBuffer(frames);
                    ProcessBlock(samples, count / Channels);
                    hr = captureClient.GetNextPacketSize(out packetFrames);
                }

                if (hr < 0)
                {
                    Console.WriteLine($"[Capture] Capture stream lost (HRESULT 0x{hr:X8}).");
                    lost = true;
                    break;
                }
            }

            audioClient.Stop();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Capture] Capture failed: " + ex.Message);
            lost = !_stopRequested;
        }

        if (!lost)
        {
            return;
        }

        // Capture stops before anyone hears of the loss; the event is raised off this thread so
        // a handler may call Stop.
        lock (_gate)
        {
            if (_thread == Thread.CurrentThread)
            {
                _thread = null;
                ReleaseCom_NoLock();
            }
        }

        Task.Run(() => ProcessLost?.Invoke());
    }

    private void ProcessBlock(float[] interleaved, int frames)
    {
        var mid = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            var slot = (int)((_framesSeen + i) % HistoryFrames);
            _historyLeft[slot] = interleaved[i * Channels];
            _historyRight[slot] = interleaved[(i * Channels) + 1];
            _historyMid[slot] = mid[i] = (_historyLeft[slot] + _historyRight[slot]) * 0.5f;
        }

        var delay = _limiterDelay;
        _gain.Process(mid);

        var pcm = new short[frames * Channels];
        var peak = 0f;
        for (var i = 0; i < frames; i++)
        {
            var source = _framesSeen + i - delay;
            float left = 0f, right = 0f;
            if (source >= 0)
            {
                var slot = (int)(source % HistoryFrames);
                var delayedMid = _historyMid[slot];
                // Where the mid is silent the ratio says nothing, and the last gain holds.
                if (Math.Abs(delayedMid) > 1e-7f)
                {
                    _lastGain = mid[i] / delayedMid;
                }

                left = Math.Clamp(_historyLeft[slot] * _lastGain, -1f, 1f);
                right = Math.Clamp(_historyRight[slot] * _lastGain, -1f, 1f);
            }

            pcm[i * Channels] = (short)MathF.Round(left * 32767f);
            pcm[(i * Channels) + 1] = (short)MathF.Round(right * 32767f);
            peak = MathF.Max(peak, MathF.Max(MathF.Abs(left), MathF.Abs(right)));
        }

        _framesSeen += frames;
        Volatile.Write(ref _latestPeak, peak);
        Volatile.Write(ref _latestSpectrum, _spectrum.Analyze(mid));
        PcmSamplesAvailable?.Invoke(pcm);
    }

    private void ReleaseCom_NoLock()
    {
        if (_captureClient is not null)
        {
            Marshal.ReleaseComObject(_captureClient);
            _captureClient = null;
        }

        if (_audioClient is not null)
        {
            Marshal.ReleaseComObject(_audioClient);
            _audioClient = null;
        }

        _process?.Dispose();
        _process = null;
        Volatile.Write(ref _latestPeak, 0f);
        Volatile.Write(ref _latestSpectrum, Array.Empty<float>());
    }
}
