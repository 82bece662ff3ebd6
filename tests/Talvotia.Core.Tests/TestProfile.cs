using System.Text.Json;
using NAudio.Wave;

// The profile folder and the stand-in's endpoints are set through the environment, which the whole
// process shares, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talvotia.Core.Tests;

/// <summary>
/// A temporary profile folder (LocalApplicationData follows XDG_DATA_HOME) and, where endpoints are
/// given, a WASAPI stand-in JSON of them, with the WAV files in Folder/out.
/// </summary>
internal sealed class TestProfile : IDisposable
{
    public const string Pc = "pc";
    public const string Mono = "mono";
    public const string Headphones = "headphones";

    public TestProfile(params object[] endpoints)
    {
        Folder = Directory.CreateTempSubdirectory("talvotia-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Environment.SetEnvironmentVariable("WASAPI_STAND_IN", Path.Combine(Folder, "endpoints.json"));
        if (endpoints.Length > 0) WriteEndpoints(endpoints);
    }

    public string Folder { get; }

    /// <summary>
    /// The PC playing a 440 Hz tone at half scale, a 44100 Hz mono output and 48000 Hz stereo
    /// Bluetooth headphones.
    /// </summary>
    public static TestProfile WithOutputs(object? mono = null, object? headphones = null)
        => new(PcEndpoint, mono ?? MonoEndpoint(), headphones ?? HeadphonesEndpoint());

    public static object PcEndpoint => new { id = Pc, name = "Speakers", @default = true, formFactor = 1, enumeratorName = "HDAUDIO", source = new { toneHz = 440, level = 0.5 } };

    public static object MonoEndpoint(double clockPpm = 0, int latencyMs = 10)
        => new { id = Mono, name = "USB Speaker", sampleRate = 44100, channels = 1, formFactor = 1, enumeratorName = "USB", clockPpm, latencyMs };

    public static object HeadphonesEndpoint(string state = "Active", double clockPpm = 0)
        => new { id = Headphones, name = "Headphones", formFactor = 3, enumeratorName = "BTHENUM", state, clockPpm };

    public void WriteEndpoints(params object[] endpoints)
        => File.WriteAllText(Path.Combine(Folder, "endpoints.json"), JsonSerializer.Serialize(new { outputFolder = "out", endpoints }));

    /// <summary>
    /// The first channel of what the endpoint played, and its sample rate.
    /// </summary>
    public (float[] Samples, int Rate) ReadWav(string endpointId)
    {
        using var stream = new FileStream(Path.Combine(Folder, "out", endpointId + ".wav"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new WaveFileReader(stream);
        var provider = reader.ToSampleProvider();
        var channels = provider.WaveFormat.Channels;
        var all = new float[reader.SampleCount * channels];
        var read = provider.Read(all, 0, all.Length);
        return (all.Take(read).Where((_, i) => i % channels == 0).ToArray(), provider.WaveFormat.SampleRate);
    }

    public static double Rms(float[] samples, int rate, double fromSeconds, double toSeconds)
    {
        var window = Window(samples, rate, fromSeconds, toSeconds);
        return Math.Sqrt(window.Sum(s => (double)s * s) / Math.Max(1, window.Length));
    }

    /// <summary>
    /// When the tone is first heard, in seconds from the start of the file.
    /// </summary>
    public static double Onset(float[] samples, int rate) => Array.FindIndex(samples, s => Math.Abs(s) > 0.01f) / (double)rate;

    public static double Frequency(float[] samples, int rate, double fromSeconds, double toSeconds)
    {
        var window = Window(samples, rate, fromSeconds, toSeconds);
        var rising = Enumerable.Range(1, window.Length - 1).Count(i => window[i - 1] < 0 && window[i] >= 0);
        return rising / (toSeconds - fromSeconds);
    }

    /// <summary>
    /// The samples that leave the 440 Hz tone by more than 1 % of its peak, each compared with the
    /// sine extrapolated from the two samples before it.
    /// </summary>
    public static int Seams(float[] samples, int rate, double fromSeconds, double toSeconds)
    {
        var window = Window(samples, rate, fromSeconds, toSeconds);
        var twoCos = 2 * Math.Cos(2 * Math.PI * 440 / rate);
        var limit = 0.01 * window.Max(Math.Abs);
        return Enumerable.Range(2, window.Length - 2).Count(i => Math.Abs(window[i] - (twoCos * window[i - 1] - window[i - 2])) > limit);
    }

    private static float[] Window(float[] samples, int rate, double fromSeconds, double toSeconds)
        => samples.Skip((int)(fromSeconds * rate)).Take((int)((toSeconds - fromSeconds) * rate)).ToArray();

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WASAPI_STAND_IN", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try { Directory.Delete(Folder, true); }
        catch (IOException) { }
    }
}
