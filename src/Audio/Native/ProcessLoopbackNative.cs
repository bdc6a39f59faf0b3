/*
 * Declares the Windows Core Audio interop needed to capture the audio of one process tree.
 * ActivateAudioInterfaceAsync takes the virtual process-loopback device path, an interface ID and
 * a PROPVARIANT blob that wraps AUDIOCLIENT_ACTIVATION_PARAMS. Completion arrives through the
 * handler, which sets an event; the waiter then calls GetActivateResult and uses the returned
 * IAudioClient and IAudioCaptureClient to read packets.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SpotifyJukeboxAgent.Audio.Native;

internal static class ProcessLoopbackNative
{
    internal static readonly Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    internal static readonly Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    /// <summary>
    /// Device path passed to ActivateAudioInterfaceAsync in place of a real endpoint ID.
    /// </summary>
    internal const string VIRTUAL_AUDIO_DEVICE_PROCESS_LOOPBACK = "VAD\\Process_Loopback";

    internal const int AUDCLNT_SHAREMODE_SHARED = 0;
    /// <summary>
    /// Bit flags combined into the streamFlags argument of IAudioClient.Initialize.
    /// </summary>
    internal const uint AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
    internal const uint AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
    /// <summary>
    /// Set in GetBuffer flags when a packet must be treated as silence, whatever its data holds.
    /// </summary>
    internal const uint AUDCLNT_BUFFERFLAGS_SILENT = 0x2;

    internal const ushort WAVE_FORMAT_IEEE_FLOAT = 0x0003;
    /// <summary>
    /// Marks a PROPVARIANT as a blob: cbSize and pBlobData describe the activation parameters.
    /// </summary>
    internal const ushort VT_BLOB = 65;

    /// <summary>
    /// Pack = 2 matches the native 18-byte WAVEFORMATEX layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
    {
        /// <summary>
        /// Process whose tree is captured or excluded, depending on the mode.
        /// </summary>
        public uint TargetProcessId;
        public PROCESS_LOOPBACK_MODE ProcessLoopbackMode;
    }

    internal enum PROCESS_LOOPBACK_MODE
    {
        IncludeTargetProcessTree = 0,
        ExcludeTargetProcessTree = 1
    }

    internal enum AUDIOCLIENT_ACTIVATION_TYPE
    {
        Default = 0,
        ProcessLoopback = 1
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AUDIOCLIENT_ACTIVATION_PARAMS
    {
        public AUDIOCLIENT_ACTIVATION_TYPE ActivationType;
        public AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS ProcessLoopbackParams;
    }

    /// <summary>
    /// Covers only the blob form: vt, three reserved words, then the size and the pointer, at the
    /// same offsets as the native union on 32-bit and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PROPVARIANT
    {
        public ushort vt;
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        public int cbSize;
        public nint pBlobData;
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceAsyncOperation
    {
        /// <summary>
        /// The method's own HRESULT and activateResult must both indicate success before the
        /// interface can be used.
        /// </summary>
        [PreserveSig]
        int GetActivateResult(
            out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig]
        int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    /// <summary>
    /// The callback may arrive on another thread; it only signals the event and leaves reading the
    /// result to the waiter.
    /// </summary>
    internal sealed class ActivationHandler : IActivateAudioInterfaceCompletionHandler
    {
        public readonly ManualResetEventSlim Completed = new(false);

        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            Completed.Set();
            return 0;
        }
    }

    /// <summary>
    /// Methods are dispatched by vtable slot, so their order must not change.
    /// </summary>
    [ComImport]
    [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient
    {
        /// <summary>
        /// Durations are in 100-nanosecond units, and format points to a native WAVEFORMATEX.
        /// </summary>
        [PreserveSig]
        int Initialize(
            int shareMode,
            uint streamFlags,
            long hnsBufferDuration,
            long hnsPeriodicity,
            nint format,
            nint audioSessionGuid);

        [PreserveSig]
        int GetBufferSize(out uint bufferFrameCount);

        [PreserveSig]
        int GetStreamLatency(out long latency);

        [PreserveSig]
        int GetCurrentPadding(out uint padding);

        [PreserveSig]
        int IsFormatSupported(
            int shareMode,
            nint format,
            out nint closestMatch);

        /// <summary>
        /// The returned pointer is allocated with CoTaskMemAlloc and must be freed by the caller.
        /// </summary>
        [PreserveSig]
        int GetMixFormat(out nint deviceFormat);

        [PreserveSig]
        int GetDevicePeriod(out long defaultDevicePeriod, out long minimumDevicePeriod);

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int SetEventHandle(nint eventHandle);

        [PreserveSig]
        int GetService([In] ref Guid riid, out nint ppv);
    }

    [ComImport]
    [Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioCaptureClient
    {
        /// <summary>
        /// Each successful GetBuffer call must be followed by ReleaseBuffer before the next packet
        /// is read.
        /// </summary>
        [PreserveSig]
        int GetBuffer(
            out nint dataBuffer,
            out uint numFramesRead,
            out uint flags,
            out ulong devicePosition,
            out ulong qpcPosition);

        [PreserveSig]
        int ReleaseBuffer(uint numFramesRead);

        [PreserveSig]
        int GetNextPacketSize(out uint numFramesInNextPacket);
    }

    /// <summary>
    /// With PreserveSig = false, a failing HRESULT is raised as an exception instead of being
    /// returned.
    /// </summary>
    [DllImport(
        "mmdevapi.dll",
        ExactSpelling = true,
        PreserveSig = false,
        EntryPoint = "ActivateAudioInterfaceAsync")]
    internal static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [In] ref Guid riid,
        nint activationParams,
        [MarshalAs(UnmanagedType.Interface)] IActivateAudioInterfaceCompletionHandler completionHandler,
        [MarshalAs(UnmanagedType.Interface)] out IActivateAudioInterfaceAsyncOperation operation);
}
