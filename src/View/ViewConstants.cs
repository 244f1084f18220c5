using System;

namespace DMXRecorder.View
{
    public static class ViewConstants
    {
        /// <summary>
        /// The word as is for a count of 1, else with an "s": "universe", "universes".
        /// </summary>
        public static string pluralize(string word, int count)
        {
            return count == 1 ? word : word + "s";
        }

        /// <summary>
        /// Elapsed time as hh:mm:ss, e.g. 3725000 ms gives "01:02:05".
        /// </summary>
        public static string formatTimeHoursMinutesSeconds(long ms)
        {
            TimeSpan time = TimeSpan.FromMilliseconds(ms);
            return String.Format("{0:00}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
        }
    }
}
