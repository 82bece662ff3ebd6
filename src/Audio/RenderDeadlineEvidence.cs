/*
 * Flags render wakeups at risk of missing their deadline: one that finds the buffer empty, or one
 * that comes later than the previous wakeup's buffer could last. Call Observe once per wakeup.
 * After ResetEpoch, the next call only sets the baseline. Submitted frames are summed on their
 * own.
 */
namespace Talvotia.Core.Audio;

internal sealed class RenderDeadlineEvidence
{
    private long _lastTicks;
    private double _previousBudgetMs;
    private long _emptyWakes;
    private long _deadlineRisks;
    private long _lastRiskTicks;
    private long _submittedFrames;

    public long EmptyWakes => Interlocked.Read(ref _emptyWakes);
    public long DeadlineRisks => Interlocked.Read(ref _deadlineRisks);
    public long LastRiskTicks => Interlocked.Read(ref _lastRiskTicks);
    public long SubmittedFrames => Interlocked.Read(ref _submittedFrames);

    public void ResetEpoch()
    {
        _lastTicks = 0;
        _previousBudgetMs = 0;
    }

    public void Observe(int padding, int capacity, int sampleRate, long ticks, long frequency)
    {
        if (sampleRate <= 0 || frequency <= 0) return;
        if (_lastTicks > 0)
        {
            if (padding == 0) Interlocked.Increment(ref _emptyWakes);
            var elapsed = Math.Max(0, ticks - _lastTicks) * 1000.0 / frequency;
            // A padding of 0 counts as an empty wake and a risk. With capacity 480 at 48,000 Hz,
            // the budget is 10 ms, so a wakeup 12 ms later is counted as a risk.
            if (padding == 0 || elapsed > _previousBudgetMs)
            {
                Interlocked.Increment(ref _deadlineRisks);
                Interlocked.Exchange(ref _lastRiskTicks, ticks);
            }
        }
        _lastTicks = ticks;
        _previousBudgetMs = capacity * 1000.0 / sampleRate;
    }

    public void Submitted(int frames) => Interlocked.Add(ref _submittedFrames, frames);
}
