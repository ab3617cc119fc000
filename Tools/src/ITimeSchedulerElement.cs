namespace Tools
{
    public interface ITimeSchedulerElement
    {
        void run();
    }

    public enum TimeSchedulerMode
    {
        /// <summary>
        /// FIXED_RATE and AT_SPECIFIC_TIME take 1 and 2 implicitly, so reordering changes their
        /// numeric values.
        /// </summary>
        FIXED_DELAY = 0,
        FIXED_RATE,
        AT_SPECIFIC_TIME
    }

    /// <summary>
    /// TIME_MONTH_30 is 2,592,000,000 ms, above int.MaxValue, so these constants must stay long.
    /// </summary>
    public static class TimeConst
    {
        /** time in milliseconds for ONE second */
        public const long TIME_SECONDS = 1 * 1000;
        /** time in milliseconds for ONE minute */
        public const long TIME_MINUTES = 60 * TIME_SECONDS;
        /** time in milliseconds for ONE hour */
        public const long TIME_HOURS = 60 * TIME_MINUTES;
        /** time in milliseconds for ONE day */
        public const long TIME_DAY = 24 * TIME_HOURS;
        /** time in milliseconds for ONE week */
        public const long TIME_WEEK = 7 * TIME_DAY;
        /** time in milliseconds for 30 days */
        public const long TIME_MONTH_30 = 30 * TIME_DAY;
    }
}
