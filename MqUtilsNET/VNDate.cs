using System;

namespace MqUtilsNET
{
    public static class VNDate
    {
        /// <summary>Local time of a Unix time given in milliseconds.</summary>
        public static DateTime UnixTimestampToDate(long ms)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        }
    }
}
