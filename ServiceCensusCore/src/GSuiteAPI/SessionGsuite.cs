/*
 * A process-wide static list of key/value string pairs, shared by all callers without locking.
 */
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using System.Collections.Generic;

namespace GSuiteAPI
{
    public static class SessionGsuite
    {
        public static List<Item> Credentials { get; set; }
    }
    public class Item
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
