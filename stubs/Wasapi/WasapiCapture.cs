// Stand-in for Windows' audio endpoints: capture through an AudioClient opened with
// GetAudioClientStreamFlags(), on a thread that drains the client's packets as they come due.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IWaveIn
{
    private readonly MMDevice _device;
    private readonly bool _useEventSync;
    private readonly int _bufferMilliseconds;
    private AudioClient? _client;
    private Thread? _thread;
    private volatile bool _stopRequested;
    private volatile CaptureState _captureState;

    public WasapiCapture(MMDevice captureDevice, bool useEventSync, int audioBufferMillisecondsLength)
    {
        _device = captureDevice;
        _useEventSync = useEventSync;
        _bufferMilliseconds = audioBufferMillisecondsLength;
        using var client = captureDevice.AudioClient;
        WaveFormat = client.MixFormat;
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public WaveFormat WaveFormat { get; set; }
    public CaptureState CaptureState => _captureState;

    protected virtual AudioClientStreamFlags GetAudioClientStreamFlags() => AudioClientStreamFlags.None;

    public void StartRecording()
    {
        if (_captureState != CaptureState.Stopped) throw new InvalidOperationException("Previous recording still in progress");
        _captureState = CaptureState.Starting;
        _stopRequested = false;
        _thread = new Thread(CaptureThread) { IsBackground = true, Name = "WASAPI stand-in capture" };
        _thread.Start();
    }

    /// <summary>
    /// Returns once the capture thread has ended and raised RecordingStopped, so recording can
    /// start again at once.
    /// </summary>
    public void StopRecording()
    {
        if (_captureState == CaptureState.Stopped) return;
        _captureState = CaptureState.Stopping;
        _stopRequested = true;
        // Joins the capture thread. NAudio's StopRecording only flags the stop and returns at
        // once.
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
    }

    private void CaptureThread()
    {
        Exception? error = null;
        try
        {
            if (_client == null)
            {
                _client = _device.AudioClient;
                var flags = GetAudioClientStreamFlags() | (_useEventSync ? AudioClientStreamFlags.EventCallback : AudioClientStreamFlags.None);
                _client.Initialize(AudioClientShareMode.Shared, flags, _bufferMilliseconds * 10_000L, 0, WaveFormat, Guid.Empty);
            }
            var capture = _client.AudioCaptureClient;
            var buffer = new byte[_client.BufferSize * WaveFormat.BlockAlign];
            _client.Start();
            _captureState = CaptureState.Capturing;
            // Polls every 5 ms even when event sync is requested. NAudio waits on the client's
            // event in that mode and otherwise sleeps for half the buffer.
            while (!_stopRequested)
            {
                // Half a packet's wait keeps each packet within a few milliseconds of coming due.
                Thread.Sleep(5);
                while (!_stopRequested && capture.GetNextPacketSize() > 0)
                {
                    var data = capture.GetBuffer(out var frames, out var flags, out _, out _);
                    var bytes = frames * WaveFormat.BlockAlign;
                    if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, 0, bytes);
                    else Marshal.Copy(data, buffer, 0, bytes);
                    capture.ReleaseBuffer(frames);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
                }
            }
            _client.Stop();
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            _captureState = CaptureState.Stopped;
            // This is raised on the capture thread. NAudio posts it to the synchronization context
            // captured at start, when there is one.
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }

    public void Dispose()
    {
        StopRecording();
        _client?.Dispose();
        _client = null;
    }
}
