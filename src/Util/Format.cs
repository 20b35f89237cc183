/*
 * Turns a time span into rough English such as "about two minutes", choosing the unit by
 * thresholds and rounding the count to a whole number.
 */
namespace Pipefish.Transport.SecureTcp.Util
{
    using System;

    internal sealed class Format
    {
        public static string Moment(TimeSpan interval)
        {
            if (interval < TimeSpan.FromSeconds(1))
            {
                return "less than a second";
            }

            // Units switch at 91 seconds, 91 minutes and 37 hours; for example, 95 seconds is 1.58
            // minutes, which rounds to 2 and gives "about two minutes".
            if (interval < TimeSpan.FromSeconds(91))
            {
                return Quantity(interval.TotalSeconds, "second");
            }

            if (interval < TimeSpan.FromMinutes(91))
            {
                return Quantity(interval.TotalMinutes, "minute");
            }

            if (interval < TimeSpan.FromHours(37))
            {
                return Quantity(interval.TotalHours, "hour");
            }

            return Quantity(interval.TotalDays, "day");
        }

        private static string Quantity(double q, string measure)
        {
            // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
            var integerValue = (int) Math.Round(q);
            if (integerValue == 0)
            {
                return "zero " + measure + "s";
            }

            if (integerValue == 1)
            {
                // Only "hour" takes "an", as in "about an hour".
                return "about " + (measure == "hour" ? "an" : "a") + " " + measure;
            }

            if (integerValue == 2)
            {
                return "about two " + measure + "s";
            }

            return integerValue + " " + measure + "s";
        }
    }
}
