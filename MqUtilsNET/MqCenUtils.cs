using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace MqUtilsNET
{
    /// <summary>
    /// Null-safe conversions of database and user values, SQL name brackets, URL coding and small
    /// string helpers. The IfNull family turns null and DBNull into the type's empty value and
    /// never throws on a value that does not convert.
    /// </summary>
    public static partial class MqCenUtils
    {
        /// <summary>Replaces characters that cannot stand in an object (field, table) name.</summary>
        public const string OBJECT_NAME_UNDERSCORE = "_";
        // Key of the values the product stores encrypted in its own tables.
        private const string DEFAULT_CRYPT_KEY = "MqCenUtils.Census";

        public enum OverallStatus
        {
            Complete = 1
        }

        public static bool IsNullOrEmpty(object value)
        {
            return value == null || value is DBNull || value.ToString().Length == 0;
        }

        public static string IfNull(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            return value.ToString();
        }

        public static int IfNullL(this object value)
        {
            if (value == null || value is DBNull)
            {
                return 0;
            }
            if (value is bool b)
            {
                return b ? 1 : 0;
            }
            if (value is string s)
            {
                if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                {
                    return i;
                }
                if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d >= int.MinValue && d <= int.MaxValue)
                {
                    return (int)d;
                }
                return 0;
            }
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static decimal IfNullCurrency(object value)
        {
            if (value == null || value is DBNull)
            {
                return 0;
            }
            if (value is string s)
            {
                return decimal.TryParse(s.Trim(), NumberStyles.Currency, CultureInfo.InvariantCulture, out decimal d) ? d : 0;
            }
            try
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// True for true, non-zero numbers and the texts "true", "yes", "y" and non-zero numbers;
        /// false for everything else.
        /// </summary>
        public static bool IfNullBoolean(this object value)
        {
            if (value == null || value is DBNull)
            {
                return false;
            }
            if (value is bool b)
            {
                return b;
            }
            if (value is string s)
            {
                s = s.Trim().ToLowerInvariant();
                if (s == "true" || s == "yes" || s == "y")
                {
                    return true;
                }
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d != 0;
            }
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture) != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>DateTime.MinValue for null, DBNull and text that is not a date.</summary>
        public static DateTime IfNullDate(object value)
        {
            if (value == null || value is DBNull)
            {
                return DateTime.MinValue;
            }
            if (value is DateTime date)
            {
                return date;
            }
            if (value is DateTimeOffset offset)
            {
                return offset.LocalDateTime;
            }
            return DateTime.TryParse(value.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime parsed)
                || DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : DateTime.MinValue;
        }

        public static bool IsNumeric(this string value)
        {
            return !string.IsNullOrWhiteSpace(value) && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>Puts a SQL object name in brackets, once.</summary>
        public static string BracketString(string name)
        {
            name = name ?? "";
            if (name.StartsWith("[") && name.EndsWith("]"))
            {
                return name;
            }
            return "[" + name + "]";
        }

        /// <summary>The day of the first value with the time of day of the second.</summary>
        public static DateTime MergeDateAndTime(DateTime date, DateTime time)
        {
            return date.Date + time.TimeOfDay;
        }

        /// <summary>
        /// Fills the placeholders {0}, {1}... of a template from args. Braces that are not a
        /// placeholder of an argument stay as they are, so a template never makes it throw.
        /// </summary>
        public static string FormatString(string template, string[] args)
        {
            if (template == null || args == null)
            {
                return template;
            }
            return Regex.Replace(template, @"\{(\d+)\}", m =>
            {
                int i = int.Parse(m.Groups[1].Value);
                return i < args.Length ? args[i] ?? "" : m.Value;
            });
        }

        public static string URLEncode(string value)
        {
            return WebUtility.UrlEncode(value ?? "");
        }

        public static string URLDecode(string value)
        {
            return WebUtility.UrlDecode(value ?? "");
        }

        /// <summary>Decrypts a value the product stored with its own key.</summary>
        public static string Decrypt(string cipher)
        {
            return Crypto.Decrypt(cipher, DEFAULT_CRYPT_KEY);
        }
    }
}
