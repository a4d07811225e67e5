using System;

namespace FenveNor.FormattingModel
{

    /// <summary>
    /// A duration shown as hours:minutes:seconds, where the hours run on past 24 (a run of a day
    /// and a half shows as 36:00:00).
    /// </summary>
    public class LongHourTimeSpan
    {
        private long milliseconds;

        public LongHourTimeSpan()
        {
            milliseconds = 0;
        }

        public LongHourTimeSpan(long milliseconds)
        {
            this.milliseconds = milliseconds;
        }

        /// <summary>
        /// Reads "hours:minutes:seconds" as the pump sends it, for example "26:05:09". Text that
        /// does not read that way gives a zero duration.
        /// </summary>
        public LongHourTimeSpan(string text)
        {
            milliseconds = 0;

            string[] parts = text.Split(':');
            long hours;
            long minutes;
            long seconds;

            if (parts.Length == 3
                && long.TryParse(parts[0], out hours)
                && long.TryParse(parts[1], out minutes)
                && long.TryParse(parts[2], out seconds))
            {
                milliseconds = ((hours * 60 + minutes) * 60 + seconds) * 1000;
            }
        }

        public long TotalMilliseconds
        {
            get
            {
                return milliseconds;
            }
        }

        /// <summary>
        /// Whole seconds only; the hours take two digits at least.
        /// </summary>
        public override string ToString()
        {
            long seconds = milliseconds / 1000;

            return String.Format("{0:00}:{1:00}:{2:00}", seconds / 3600, (seconds / 60) % 60, seconds % 60);
        }
    }
}
