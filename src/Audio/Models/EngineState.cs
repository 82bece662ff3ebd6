/*
 * Lists the lifecycle stages of the audio engine, including pause and error.
 */
namespace Talvotia.Core.Audio.Models;

public enum EngineState
{
    Idle,
    Starting,
    Running,
    Paused,
    Stopping,
    Error
}
