// Stand-in for Windows' audio endpoints: loopback capture of what a render endpoint plays.
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : WasapiCapture
{
    /// <summary>
    /// Captures the current default render endpoint.
    /// </summary>
    public WasapiLoopbackCapture()
        : this(new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
    {
    }

    public WasapiLoopbackCapture(MMDevice captureDevice)
        : base(captureDevice, false, 100)
    {
    }

    protected override AudioClientStreamFlags GetAudioClientStreamFlags()
        => AudioClientStreamFlags.Loopback | base.GetAudioClientStreamFlags();
}
