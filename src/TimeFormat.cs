using System;

namespace PowerpointTimeroverlay
{
    internal static class TimeFormat
    {
        /// <summary>mm:ss, h:mm:ss from an hour, minus in overtime; seconds round up.</summary>
        public static string Format(double ms)
        {
            long total = (long)Math.Ceiling(ms / 1000);
            long a = Math.Abs(total);
            string text = a >= 3600
                ? string.Format("{0}:{1:00}:{2:00}", a / 3600, a / 60 % 60, a % 60)
                : string.Format("{0:00}:{1:00}", a / 60, a % 60);
            return total < 0 ? "-" + text : text;
        }
    }
}
