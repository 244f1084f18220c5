using System.Collections.Generic;

namespace DMXRecorder.Model
{
    /// <summary>
    /// Progress of a piece of work run on a pool thread and shown by WorkProgressForm. A child's
    /// progress moves its Parent's by ParentScale times its own, and its warnings reach the
    /// Parent's list.
    /// </summary>
    public class WorkProgress
    {
        public delegate void ChangeHandler(WorkProgress progress);
        public event ChangeHandler Change;

        private readonly object m_lock = new object();
        private double m_progress;
        private string m_subTitle;
        private volatile bool m_isCancelled;
        private volatile bool m_isEnded;

        public string Title { get; set; }
        public WorkProgress Parent { get; set; }
        public double ParentScale { get; set; } = 1.0;
        public List<string> Warnings { get; } = new List<string>();

        public string SubTitle
        {
            get { return m_subTitle; }
            set
            {
                m_subTitle = value;
                raiseChange();
            }
        }

        /// <summary>
        /// The done fraction, 0 to 1.
        /// </summary>
        public double Progress
        {
            get { lock (m_lock) return m_progress; }
            set
            {
                double delta;
                lock (m_lock)
                {
                    delta = value - m_progress;
                    m_progress = value;
                }
                if (Parent != null)
                    Parent.Progress += delta * ParentScale;
                raiseChange();
            }
        }

        public void logWarning(string warning)
        {
            lock (m_lock)
                Warnings.Add(warning);
            if (Parent != null)
                Parent.logWarning(warning);
        }

        /// <summary>
        /// True once this progress or a parent was cancelled.
        /// </summary>
        public bool IsCancelled
        {
            get { return m_isCancelled || (Parent != null && Parent.IsCancelled); }
        }

        public bool IsEnded
        {
            get { return m_isEnded; }
        }

        public void cancel()
        {
            m_isCancelled = true;
            raiseChange();
        }

        public void end()
        {
            m_isEnded = true;
            raiseChange();
        }

        private void raiseChange()
        {
            if (Change != null)
                Change(this);
        }
    }
}
