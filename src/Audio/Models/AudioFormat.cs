/*
 * Describes the shape of an audio stream, defaulting to 48000 Hz stereo 32-bit samples.
 */
namespace Talvotia.Core.Audio.Models;

public sealed class AudioFormat
{
    public int SampleRate { get; init; } = 48000;
    public int Channels { get; init; } = 2;
    public int BitsPerSample { get; init; } = 32;

    /// <summary>
    /// Bytes per frame, for example 2 channels × (32 / 8) = 8.
    /// </summary>
    public int BlockAlign => Channels * (BitsPerSample / 8);

    public override string ToString() => $"{SampleRate} Hz, {Channels}ch, {BitsPerSample}bit";
}
