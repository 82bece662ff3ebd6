using System.Runtime.InteropServices;

namespace Talvotia.Core.Audio;

/// <summary>
/// Joins the calling thread to a Windows multimedia class scheduler task (avrt.dll) and reverts on
/// Dispose.
/// </summary>
internal sealed class AudioThreadScheduler : IDisposable
{
    private readonly IntPtr _handle;

    private AudioThreadScheduler(IntPtr handle) => _handle = handle;

    /// <summary>
    /// Returns null where the scheduler is not there or refuses; the thread then runs on unchanged.
    /// </summary>
    public static AudioThreadScheduler? TryEnter(string task)
    {
        try
        {
            var taskIndex = 0;
            var handle = AvSetMmThreadCharacteristics(task, ref taskIndex);
            return handle == IntPtr.Zero ? null : new AudioThreadScheduler(handle);
        }
        catch (DllNotFoundException)
        {
            return null;
        }
    }

    public void Dispose() => AvRevertMmThreadCharacteristics(_handle);

    [DllImport("avrt.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr AvSetMmThreadCharacteristics(string taskName, ref int taskIndex);

    [DllImport("avrt.dll")]
    private static extern bool AvRevertMmThreadCharacteristics(IntPtr handle);
}
