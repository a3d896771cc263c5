/*
 * Plain property bag for one mobile device record, holding identifiers, names, hardware details,
 * management flags and the assigned username. modelDisplay and model_display are separate
 * properties, each filled on its own.
 */
using System.Runtime.InteropServices.ComTypes;
using MqCenCore;
using MqUtilsNET;
using Microsoft.Graph;
using CyneZo;
using RecordImporter;

namespace RecordImporter
{
    public class Mobile_Device
    {
        public int id { get; set; }

        public string name { get; set; }

        public string device_name { get; set; }

        public string udid { get; set; }

        public string serial_number { get; set; }

        public string phone_number { get; set; }

        public string wifi_mac_address { get; set; }

        public bool managed { get; set; }

        public bool supervised { get; set; }

        public string model { get; set; }

        public string model_identifier { get; set; }
        public string modelDisplay { get; set; }

        public string model_display { get; set; }
        public string username { get; set; }
    }
}
