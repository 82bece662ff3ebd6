/*
 * Lists the stages an audio capture passes through, including failure.
 */
namespace Talvotia.Core.Audio.Models;

public enum CaptureState
{
    Stopped,
    Starting,
    Capturing,
    Error
}
