using Concentus;
using Concentus.Enums;

namespace SpotifyJukeboxAgent.Audio;

/// <summary>
/// Opus at 48 kHz for music: input of any length is buffered and each full 20 ms frame goes out
/// as one packet.
/// </summary>
public sealed class ConcentusOpusEncoder : IOpusFrameEncoder
{
    private const int SampleRate = 48000;
    private const int MaxPacketBytes = 4000;

    private readonly object _gate = new();
    private readonly int _bitrate;
    private readonly byte[] _packet = new byte[MaxPacketBytes];
    private IOpusEncoder _encoder;
    private short[] _pending;
    private int _pendingCount;
    private int _channels = 1;

    public event Action<ReadOnlyMemory<byte>>? OpusPacketReady;

    public ConcentusOpusEncoder(int bitrate)
    {
        _bitrate = bitrate;
        _encoder = CreateEncoder(_channels);
        _pending = new short[FrameSize * _channels];
    }

    /// <summary>
    /// Samples per channel in one 20 ms frame.
    /// </summary>
    public int FrameSize => SampleRate / 50;

    /// <summary>
    /// 1 for mono, 2 for interleaved stereo; a change starts a new encoder and drops buffered
    /// input.
    /// </summary>
    public int Channels
    {
        get
        {
            lock (_gate)
            {
                return _channels;
            }
        }
        set
        {
            lock (_gate)
            {
                if (value == _channels)
                {
                    return;
                }

                _channels = value;
                _encoder.Dispose();
                _encoder = CreateEncoder(value);
                _pending = new short[FrameSize * value];
                _pendingCount = 0;
            }
        }
    }

    public void Feed(ReadOnlySpan<short> pcm)
    {
        lock (_gate)
        {
            while (!pcm.IsEmpty)
            {
                var take = Math.Min(pcm.Length, _pending.Length - _pendingCount);
                pcm.Slice(0, take).CopyTo(_pending.AsSpan(_pendingCount));
                _pendingCount += take;
                pcm = pcm.Slice(take);
                if (_pendingCount < _pending.Length)
                {
                    break;
                }

                _pendingCount = 0;
                var length = _encoder.Encode(_pending, FrameSize, _packet, _packet.Length);
                OpusPacketReady?.Invoke(_packet.AsSpan(0, length).ToArray());
            }
        }
    }

    private IOpusEncoder CreateEncoder(int channels)
    {
        var encoder = OpusCodecFactory.CreateEncoder(SampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        encoder.Bitrate = _bitrate;
        encoder.SignalType = OpusSignal.OPUS_SIGNAL_MUSIC;
        return encoder;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _encoder.Dispose();
        }
    }
}
