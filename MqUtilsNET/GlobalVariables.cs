using System;
using System.Collections;

namespace MqUtilsNET
{
    /// <summary>
    /// Values shared by the whole process (settings read once, connection strings), by name. A
    /// name that was never set reads as null, "" or 0.
    /// </summary>
    public static class GlobalVariables
    {
        public static readonly Hashtable Variables = Hashtable.Synchronized(new Hashtable(StringComparer.OrdinalIgnoreCase));

        public static void Set(string name, object value)
        {
            Variables[name] = value;
        }

        public static bool Exists(string name)
        {
            return Variables.ContainsKey(name);
        }

        public static string Get(string name)
        {
            return MqCenUtils.IfNull(Variables[name]);
        }

        public static int GetL(string name)
        {
            return MqCenUtils.IfNullL(Variables[name]);
        }
    }
}
