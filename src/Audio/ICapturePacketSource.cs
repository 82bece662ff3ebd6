using NAudio.CoreAudioApi;

namespace Talvotia.Core.Audio;

/// <summary>
/// One WASAPI capture packet at a time: each GetBuffer is followed by a ReleaseBuffer of the same
/// frames.
/// </summary>
internal interface ICapturePacketSource
{
    IntPtr GetBuffer(out int frames, out AudioClientBufferFlags flags, out long position, out long qpc);
    void ReleaseBuffer(int frames);
}
