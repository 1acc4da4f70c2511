/*
 * Converts ATAS DateTime values to Unix epoch milliseconds and formats a diagnostic string that
 * pairs the raw value with the result.
 */
using System;

namespace Sytabex.Core
{
    internal static class AtasTimestampNormalizer
    {
        public static long ToUnixTimeMilliseconds(DateTime value)
        {
            // default(DateTime) is treated as missing and replaced by the current time.
            if (value == default)
            {
                return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }

            // SpecifyKind relabels without shifting, so a Local 10:00 becomes 10:00 UTC.
            var utc = value.Kind == DateTimeKind.Utc
                ? value
                : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }

        public static string Describe(DateTime value, long utcMs)
        {
            return $"raw={value:O}, kind={value.Kind}, utcMs={utcMs}";
        }
    }
}
