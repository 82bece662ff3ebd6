/*
 * Records the audio a playback device is rendering, using event-driven WASAPI with a 200 ms
 * buffer.
 */
using NAudio.CoreAudioApi;

namespace Talvotia.Core.Audio;

internal sealed class StableWasapiLoopbackCapture : WasapiCapture
{
    public StableWasapiLoopbackCapture(MMDevice captureDevice)
        : base(captureDevice, true, 200)
    {
    }

    protected override AudioClientStreamFlags GetAudioClientStreamFlags()
    {
        // OR-ing adds loopback while keeping the flags the base class chooses.
        return AudioClientStreamFlags.Loopback | base.GetAudioClientStreamFlags();
    }
}
