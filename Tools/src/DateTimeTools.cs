/*
 * Formats DateTime values as fixed-pattern strings and parses XML timestamps back.
 */
using System;

namespace Tools
{
    public static class DateTimeTools
    {
        public static string DateTimeToUTCString(DateTime date)
        {
            // The value is formatted as given, with no conversion to UTC; the quoted colons keep
            // the culture's time separator out.
            return date.ToString("yyyy-MM-dd HH':'mm':'ss");
        }

        public static string DateTimeToUTCString(DateTime? date)
        {
            if (date == null)
            {
                return "";
            }

            return ((DateTime)date).ToString("yyyy-MM-dd HH':'mm':'ss");
        }

        public static string DateTimeToXMLString(DateTime date)
        {
            return date.ToString("yyyy-MM-ddTHH':'mm':'sszzz");
        }

        public static DateTime XMLStringToDateTime(string value)
        {
            var result = DateTimeOffset.Parse(value);

            // The offset is dropped, not applied: a time written as 10:00+02:00 comes back as
            // 10:00.
            return result.DateTime;
        }
    }
}
