using System;
using System.Windows;
using DMXRecorder.Model;

namespace DMXRecorder.View
{
    /// <summary>
    /// Shows a WorkProgress and closes itself when the work ends, also when it ended before the
    /// window opened; closing it before then cancels the work. Progress changes come from the
    /// worker thread.
    /// </summary>
    public partial class WorkProgressForm : Window
    {
        private WorkProgress m_progress;

        public WorkProgressForm(WorkProgress progress)
        {
            InitializeComponent();

            m_progress = progress;
            Title = progress.Title;

            cancelBtn.Click += CancelBtn_Click;
            m_progress.Change += M_progress_Change;
            Loaded += (sender, e) => update();
            Closing += WorkProgressForm_Closing;
            Closed += (sender, e) => m_progress.Change -= M_progress_Change;
        }

        private void M_progress_Change(WorkProgress progress)
        {
            Dispatcher.BeginInvoke(new Action(update));
        }

        private void update()
        {
            if (m_progress.IsEnded)
            {
                if (IsVisible)
                    Close();
                return;
            }
            subTitleBox.Text = m_progress.SubTitle;
            progressBar.Value = m_progress.Progress;
        }

        private void WorkProgressForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (m_progress.IsEnded)
                return;
            m_progress.cancel();
            e.Cancel = true;
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            m_progress.cancel();
        }
    }
}
