// Stands in for SnappyFiltering.DeferredAction, which no registry here serves: the action runs
// once the last Defer's delay has run out, on the thread that created it.
using System;
using System.Windows.Threading;

namespace SnappyFiltering
{
    public class DeferredAction
    {
        private readonly DispatcherTimer m_timer = new DispatcherTimer();

        private DeferredAction(Action action)
        {
            m_timer.Tick += (sender, e) =>
            {
                m_timer.Stop();
                action();
            };
        }

        public static DeferredAction Create(Action action)
        {
            return new DeferredAction(action);
        }

        public void Defer(TimeSpan delay)
        {
            m_timer.Stop();
            m_timer.Interval = delay;
            m_timer.Start();
        }
    }
}
