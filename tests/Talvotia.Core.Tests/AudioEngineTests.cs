/*
 * Runs the engine on top of a device manager against endpoints written by TestProfile, then judges
 * each output by the WAV it wrote, using the Rms, Frequency, Seams and Onset helpers over windows
 * in seconds. Each test calls Start first, so that the profile exists before the manager and
 * engine read it. xUnit creates a new instance for each test and disposes it afterwards, which
 * stops the engine, then the manager, then the profile. Most windows begin some tenths of a second
 * in, which leaves time for startup.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.CoreAudioApi;
using Talvotia.Core.Audio;
using Talvotia.Core.Audio.Models;
using Talvotia.Core.Devices;
using static Talvotia.Core.Tests.TestProfile;

namespace Talvotia.Core.Tests;

/// <summary>
/// The engine as a host runs it, through the WASAPI stand-in: the PC plays a 440 Hz tone at half
/// scale, and what each output plays is read back from its WAV file. Times in a WAV count from
/// when its output was added; the margins are wide, as the machine is shared.
/// </summary>
public sealed class AudioEngineTests : IDisposable
{
    private TestProfile? _profile;
    private WasapiDeviceManager? _devices;
    private WasapiAudioEngine? _engine;

    /// <summary>
    /// Lets a test supply its own mono or headphone endpoint description, as the latency and clock
    /// tests do.
    /// </summary>
    private WasapiAudioEngine Start(object? mono = null, object? headphones = null)
    {
        _profile = WithOutputs(mono, headphones);
        _devices = new WasapiDeviceManager(NullLogger<WasapiDeviceManager>.Instance);
        return _engine = new WasapiAudioEngine(NullLogger<WasapiAudioEngine>.Instance, _devices);
    }

    [Fact]
    public async Task Shares_the_captured_tone_to_each_output_at_its_rate_and_volume()
    {
        var engine = Start();
        Assert.True(await engine.StartCaptureAsync());
        Assert.True(await engine.AddOutputAsync(Mono, 0.5f));
        Assert.True(await engine.AddOutputAsync(Headphones, 1.0f));
        await Task.Delay(1200);
        await engine.StopAsync();

        var (mono, monoRate) = _profile!.ReadWav(Mono);
        var (stereo, stereoRate) = _profile!.ReadWav(Headphones);
        // Each output is written at its own endpoint's rate: 44100 Hz for the mono speaker and
        // 48000 Hz for the headphones.
        Assert.Equal((44100, 48000), (monoRate, stereoRate));
        // A sine of peak p has an RMS of p / sqrt(2): 0.25 at half volume, 0.5 at full.
        Assert.InRange(Rms(mono, monoRate, 0.4, 1.0), 0.16, 0.19);
        Assert.InRange(Rms(stereo, stereoRate, 0.4, 1.0), 0.32, 0.38);
        // The tone stays at 440 Hz after conversion to 44100 Hz.
        Assert.InRange(Frequency(mono, monoRate, 0.4, 1.0), 435, 445);
        Assert.InRange(Frequency(stereo, stereoRate, 0.4, 1.0), 435, 445);
        Assert.Equal(0, Seams(mono, monoRate, 0.4, 1.0));
    }

    [Fact]
    public async Task Output_mute_and_master_mute_give_silence()
    {
        var engine = Start();
        // Both outputs are added, and mono is muted, before capture starts, so mono must be silent
        // over its whole file.
        Assert.True(await engine.AddOutputAsync(Mono));
        Assert.True(await engine.AddOutputAsync(Headphones));
        engine.SetOutputMute(Mono, true);
        Assert.True(await engine.StartCaptureAsync());
        await Task.Delay(700);
        engine.SetMasterMute(true);
        await Task.Delay(700);
        await engine.StopAsync();

        var (mono, monoRate) = _profile!.ReadWav(Mono);
        var (stereo, stereoRate) = _profile!.ReadWav(Headphones);
        Assert.Equal(0, Rms(mono, monoRate, 0, 1.3), 3);
        // Before the master mute at about 700 ms, the headphones still carry the tone at an RMS of
        // about 0.35.
        Assert.InRange(Rms(stereo, stereoRate, 0.3, 0.6), 0.3, 0.4);
        // The tone may be heard well before StartCaptureAsync returns, so the muted stretch is read
        // back from the end, which came 700 ms after the mute.
        var seconds = stereo.Length / (double)stereoRate;
        Assert.Equal(0, Rms(stereo, stereoRate, seconds - 0.45, seconds - 0.15), 3);
    }

    [Fact]
    public async Task Latency_compensation_and_alignment_to_the_slowest_output_delay_an_output_by_that_much()
    {
        // The mono output reports 100 ms more latency than the headphones, which wait for it.
        var engine = Start(MonoEndpoint(latencyMs: 110));
        Assert.True(await engine.StartCaptureAsync());
        Assert.True(await engine.AddOutputAsync(Mono));
        Assert.True(await engine.AddOutputAsync(Headphones, latencyCompensationMs: 300));
        await Task.Delay(800);
        await engine.StopAsync();

        var (mono, monoRate) = _profile!.ReadWav(Mono);
        var (stereo, stereoRate) = _profile!.ReadWav(Headphones);
        // The headphones are held back by their 300 ms compensation plus the 100 ms they wait for
        // mono: 400 ms, give or take 50.
        Assert.InRange(Onset(stereo, stereoRate) - Onset(mono, monoRate), 0.35, 0.45);
    }

    [Fact]
    public async Task Pause_stops_delivery_and_resume_brings_it_back()
    {
        var engine = Start();
        Assert.True(await engine.StartCaptureAsync());
        Assert.True(await engine.AddOutputAsync(Headphones));
        await Task.Delay(500);
        await engine.PauseAsync();
        // This count is taken right after the pause, and it must not grow while paused.
        var enqueued = engine.GetDiagnostics().Outputs[0].ChunksEnqueued;
        await Task.Delay(500);
        Assert.Equal(enqueued, engine.GetDiagnostics().Outputs[0].ChunksEnqueued);
        await engine.ResumeAsync();
        await Task.Delay(600);
        await engine.StopAsync();

        var (samples, rate) = _profile!.ReadWav(Headphones);
        // The windows fall before the pause at about 0.5 s, inside the paused stretch, and after
        // the resume at about 1.0 s.
        Assert.InRange(Rms(samples, rate, 0.25, 0.45), 0.3, 0.4);
        Assert.Equal(0, Rms(samples, rate, 0.6, 0.95), 3);
        Assert.InRange(Rms(samples, rate, 1.3, 1.55), 0.3, 0.4);
    }

    [Fact]
    public async Task Refuses_the_capture_endpoint_and_an_output_whose_endpoint_is_gone()
    {
        var engine = Start();
        // The endpoints are rewritten with the headphones unplugged and the mono speaker left out.
        _profile!.WriteEndpoints(PcEndpoint, HeadphonesEndpoint(state: "Unplugged"));
        await WaitUntil(() => _devices!.GetDevice(Headphones)?.IsConnected == false);
        Assert.True(await engine.StartCaptureAsync());

        // The PC's endpoint is the one being captured, so it is refused as an output.
        Assert.False(await engine.AddOutputAsync(Pc));
        Assert.False(await engine.AddOutputAsync(Headphones));

        // A channel built by hand shows the refusal path: Initialize fails, the state becomes
        // Error and one Error event names the endpoint.
        var channel = new OutputChannel(Headphones, "Headphones", 1f, 0, NullLogger.Instance);
        var errors = new List<OutputErrorEventArgs>();
        channel.Error += (_, e) => errors.Add(e);
        Assert.False(channel.Initialize(engine.CaptureFormat!));
        Assert.Equal(OutputDeviceState.Error, channel.State);
        Assert.Equal(Headphones, Assert.Single(errors).EndpointId);
        // Refused outputs leave no entry in the diagnostics.
        Assert.Empty(engine.GetDiagnostics().Outputs);
    }

    [Fact]
    public async Task Outputs_whose_clocks_run_fast_and_slow_are_measured_and_fed_faster_and_slower()
    {
        var engine = Start(MonoEndpoint(clockPpm: -4000), HeadphonesEndpoint(clockPpm: 8000));
        Assert.True(await engine.StartCaptureAsync());
        Assert.True(await engine.AddOutputAsync(Mono));
        Assert.True(await engine.AddOutputAsync(Headphones));
        await Task.Delay(2000);

        var outputs = engine.GetDiagnostics().Outputs;
        var slow = outputs.Single(o => o.DeviceId == Mono);
        var fast = outputs.Single(o => o.DeviceId == Headphones);
        // Each output's measured clock must be within 2000 ppm of its set drift, and its
        // correction must have the same sign.
        Assert.InRange(slow.PlaybackClockPpm, -6000, -2000);
        Assert.InRange(slow.RateCorrectionPpm, -6000, -1000);
        Assert.InRange(fast.PlaybackClockPpm, 6000, 10000);
        Assert.InRange(fast.RateCorrectionPpm, 4000, 10000);
    }

    [Fact]
    public async Task Native_playback_on_the_capture_endpoint_is_muted_set_and_restored()
    {
        var engine = Start();
        using (var enumerator = new MMDeviceEnumerator())
        using (var pc = enumerator.GetDevice(Pc))
            pc.AudioEndpointVolume.MasterVolumeLevelScalar = 0.7f;
        Assert.True(await engine.StartCaptureAsync());
        Assert.True(await engine.AddOutputAsync(Headphones));

        // Turning native playback off mutes the endpoint but keeps its volume, and the headphones
        // still hear the tone.
        Assert.True(engine.SetNativeCaptureEndpointPlayback(false));
        Assert.Equal((0.7f, true), PcVolume());
        await Task.Delay(700);
        var (heard, rate) = _profile!.ReadWav(Headphones);
        Assert.InRange(Rms(heard, rate, 0.3, 0.6), 0.3, 0.4);

        Assert.True(engine.SetNativeCaptureEndpointPlayback(true));
        engine.SetOutputVolume(Pc, 0.8f);
        engine.SetMasterVolume(0.5f);
        // Output volume times master volume: 0.8 * 0.5 = 0.4 on the endpoint.
        Assert.Equal(0.4f, PcVolume().Volume, 4);
        Assert.False(PcVolume().Muted);
        // Muting the PC's own output holds through a change of master volume.
        engine.SetOutputMute(Pc, true);
        engine.SetMasterVolume(0.6f);
        Assert.True(PcVolume().Muted);

        await engine.StopAsync();
        // Stopping puts back the volume and unmuted state that the endpoint had before.
        Assert.Equal((0.7f, false), PcVolume());
    }

    [Fact]
    public async Task Dispose_while_a_start_holds_the_engine_waits_for_it_and_then_stops()
    {
        var engine = Start();
        var running = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        // Holds StartCaptureAsync inside its Running notification until the test releases it.
        engine.StateChanged += (_, state) => { if (state == EngineState.Running) { running.Set(); release.Wait(); } };
        var starting = Task.Run(engine.StartCaptureAsync);
        Assert.True(running.Wait(5000));
        var disposing = Task.Run(engine.Dispose);
        // Gives Dispose time to be waiting on the held start before the start is released.
        await Task.Delay(200);
        release.Set();

        Assert.True(await starting);
        await disposing;
        // The start still reports success, and Dispose then takes the engine back to Idle with no
        // capture format.
        Assert.Equal(EngineState.Idle, engine.State);
        Assert.Null(engine.CaptureFormat);
    }

    private static (float Volume, bool Muted) PcVolume()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var pc = enumerator.GetDevice(Pc);
        return (pc.AudioEndpointVolume.MasterVolumeLevelScalar, pc.AudioEndpointVolume.Mute);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls for up to about 10 s, then asserts, so a timeout fails the test.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        _engine?.Dispose();
        _devices?.Dispose();
        _profile?.Dispose();
    }
}
