using System;

namespace Export
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Округляет <see cref="DateTime"/> до секунд игнорируя миллисекунды
        /// </summary>
        /// <param name="dateTime"><see cref="System.DateTime"/></param>
        /// <returns>Округленное <see cref="System.DateTime"/></returns>
        public static DateTime RoundToSeconds(this DateTime dateTime)
        {
            // Integer division drops the sub-second ticks, so this truncates rather than rounds:
            // 12:00:05.999 becomes 12:00:05. The result keeps the Kind.
            return new DateTime(dateTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, dateTime.Kind);
        }
    }
}
