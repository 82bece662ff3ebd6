namespace Talvotia.Core.Audio;

/// <summary>
/// Keeps a worker thread that outlived its join timeout from sharing, or losing, the native
/// objects it still uses.
/// </summary>
internal static class AudioWorkerRetirement
{
    /// <summary>
    /// Waits until the previous worker has exited, so a new worker never shares the client with it.
    /// </summary>
    public static void EnsureStopped(Thread? worker)
    {
        if (worker is { IsAlive: true } && !ReferenceEquals(worker, Thread.CurrentThread))
            worker.Join();
    }

    /// <summary>
    /// Runs the release now when the worker is gone, else once it exits, without blocking the caller.
    /// </summary>
    public static void ReleaseAfterExit(Thread? worker, Action release)
    {
        if (worker is not { IsAlive: true })
        {
            release();
            return;
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            worker.Join();
            release();
        });
    }
}
