using System;
using System.Globalization;

namespace VkApi
{
    public static class DateTimeConverter
    {
        /// <summary>
        /// Turns Unix seconds into a UTC DateTime.
        /// </summary>
        public static DateTime FromUnixTime(string unixTime)
        {
            var seconds = double.Parse(unixTime, CultureInfo.InvariantCulture);
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
