/*
 * Contract for an encoder that takes PCM and raises Opus packets.
 */
namespace SpotifyJukeboxAgent.Audio;

public interface IOpusFrameEncoder : IDisposable
{
    event Action<ReadOnlyMemory<byte>> OpusPacketReady;

    int FrameSize { get; }

    void Feed(ReadOnlySpan<short> pcm);
}
