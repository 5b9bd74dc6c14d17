// Stand-in for the game's VRage.Library timing types: the game timer that stamps frames and the
// frame-rate waiter that the update and render threads wait on.
namespace VRage.Library.Utils;

using System.Diagnostics;
using System.Threading;

public struct MyTimeSpan
{
    // Stopwatch ticks.
    public readonly long Ticks;

    public MyTimeSpan(long ticks) => Ticks = ticks;
}

public class MyGameTimer
{
    private readonly long m_start = Stopwatch.GetTimestamp();

    public long ElapsedTicks => Stopwatch.GetTimestamp() - m_start;

    public MyTimeSpan Elapsed => new MyTimeSpan(ElapsedTicks);
}

public class WaitForTargetFrameRate
{
    private readonly MyGameTimer m_timer;
    private readonly long m_period;
    private long m_next;

    public WaitForTargetFrameRate(MyGameTimer timer, float targetFrequency = 60f)
    {
        m_timer = timer;
        m_period = (long)(Stopwatch.Frequency / targetFrequency);
    }

    // Sleeps while more than two milliseconds remain, then spins to the next frame time. A caller
    // more than a frame late starts a new schedule instead of catching up in a burst.
    public void Wait()
    {
        long now = m_timer.ElapsedTicks;
        if (now - m_next > m_period)
        {
            m_next = now;
        }

        while (m_next - now > Stopwatch.Frequency / 500)
        {
            Thread.Sleep(1);
            now = m_timer.ElapsedTicks;
        }

        while (m_timer.ElapsedTicks < m_next)
        {
            Thread.Yield();
        }

        m_next += m_period;
    }
}
