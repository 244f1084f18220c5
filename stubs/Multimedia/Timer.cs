// Stands in for the Multimedia.Timer class (a wrapper of the Windows multimedia timer), which no
// registry here serves: Tick comes every Period ms, all on one background thread for a run.
using System;
using System.Diagnostics;
using System.Threading;

namespace Multimedia
{
    public enum TimerMode
    {
        OneShot,
        Periodic
    }

    public class Timer
    {
        private Thread m_thread;
        private ManualResetEvent m_stopSignal;

        public event EventHandler Tick;

        public int Period { get; set; } = 1;
        public int Resolution { get; set; }
        public TimerMode Mode { get; set; } = TimerMode.Periodic;

        public void Start()
        {
            if (m_stopSignal != null)
                return;

            var stopSignal = m_stopSignal = new ManualResetEvent(false);
            m_thread = new Thread(() => run(stopSignal));
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        /// <summary>
        /// Waits for the ticking thread to end, unless called from a Tick handler on that thread.
        /// </summary>
        public void Stop()
        {
            var stopSignal = m_stopSignal;
            var thread = m_thread;
            if (stopSignal == null)
                return;

            m_stopSignal = null;
            m_thread = null;
            stopSignal.Set();
            if (thread != Thread.CurrentThread)
                thread.Join();
        }

        /// <summary>
        /// Each tick is due a whole Period after the previous one was due, so a slow tick does
        /// not shift the ones after it.
        /// </summary>
        private void run(ManualResetEvent stopSignal)
        {
            var clock = Stopwatch.StartNew();
            long due = Period;
            while (!stopSignal.WaitOne((int)Math.Max(0, due - clock.ElapsedMilliseconds)))
            {
                Tick?.Invoke(this, EventArgs.Empty);
                if (Mode == TimerMode.OneShot)
                    return;
                due += Period;
            }
        }
    }
}
