using System;

namespace MqUtilsNET
{
    public static class VNDate
    {
        /// <summary>Local time of a Unix time given in seconds.</summary>
        public static DateTime UnixTimestampToDate(long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }
    }
}
