using Newtonsoft.Json;
using System;
using System.Security;

namespace MqUtilsNET
{
    public static class VNString
    {
        public static string JSON_Serialize(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T JSON_Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>Quotes a value for a query, doubling the quotes inside it.</summary>
        public static string SurroundSingleQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>A cell value as text of an XML data grid: markup characters escaped.</summary>
        public static string EncodeXMLValueForDataGrid(string value)
        {
            return SecurityElement.Escape(value ?? "");
        }

        /// <summary>
        /// True when every character is a letter or a digit; otherwise gives the first other
        /// character in badChar.
        /// </summary>
        public static bool IsAlphaNum(string value, ref char badChar)
        {
            foreach (char c in value ?? "")
            {
                if (!char.IsLetterOrDigit(c))
                {
                    badChar = c;
                    return false;
                }
            }
            return true;
        }

        public static string Left(string value, int length)
        {
            if (value == null || value.Length <= length)
            {
                return value;
            }
            return value.Substring(0, Math.Max(length, 0));
        }
    }
}
