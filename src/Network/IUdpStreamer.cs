/*
 * Contract for a UDP sender opened against a target and player identifier, with a settable format
 * byte.
 */
using System.Net;

namespace SpotifyJukeboxAgent.Network;

public interface IUdpStreamer : IDisposable
{
    bool IsOpen { get; }
    IPEndPoint? Target { get; }

    void SetAudioFormatByte(byte formatByte);
    void Open(string targetIp, int targetPort, string playerUuid);
    void Send(ReadOnlyMemory<byte> packet);
    void Close();
}
