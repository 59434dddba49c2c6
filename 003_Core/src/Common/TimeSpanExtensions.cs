/*
 * Scales a duration through its ticks, truncating: 3 s scaled by 0.5 gives 1.5 s.
 */
using System;

namespace Core.Common
{
    public static class TimeSpanExtensions
    {
        public static TimeSpan Scale(this TimeSpan timeSpan, double factor)
        {
            return TimeSpan.FromTicks((long)(timeSpan.Ticks * factor));
        }
    }
}
