/*
 * Passes GetBuffer and ReleaseBuffer straight through to NAudio's AudioCaptureClient, so the
 * packet reader sees the native capture client's values and release order unchanged.
 */
using System.Buffers;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Talvotia.Core.Audio;

/// <summary>Adapts NAudio's COM client to the native packet reader contract.</summary>
internal sealed class WasapiCapturePacketSource : ICapturePacketSource
{
    private readonly AudioCaptureClient client;
    public WasapiCapturePacketSource(AudioCaptureClient client) => this.client = client;

    public IntPtr GetBuffer(
        out int frames,
        out AudioClientBufferFlags flags,
        out long position,
        out long qpc)
        => client.GetBuffer(out frames, out flags, out position, out qpc);

    public void ReleaseBuffer(int frames) => client.ReleaseBuffer(frames);
}
