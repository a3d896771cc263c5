using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using System;
using System.Linq;

namespace RecordImporter
{
    /// <summary>A Chromebook as Google lists it, checked against the rule that imports it.</summary>
    public class GoogleDevice
    {
        private readonly ChromeOsDevice _device;
        private readonly ImportRule _importRule;

        public GoogleDevice(ChromeOsDevice device, ImportRule importRule, MqCensusSessionCore session)
        {
            _device = device;
            _importRule = importRule;
        }

        /// <summary>Whether the device is in one of the rule's OUs (Source_Filter_1) or under one; a rule without OUs takes all.</summary>
        public bool IsInValidOU()
        {
            string ou = "/" + (_device.OrgUnitPath ?? "").Trim('/') + "/";
            var ruleOUs = new MultiChoiceValues(_importRule.Source_Filter_1).Values.Select(o => "/" + o.Trim('/') + "/").ToList();
            return ruleOUs.Count == 0 || ruleOUs.Any(o => o == "//" || ou.StartsWith(o, StringComparison.OrdinalIgnoreCase));
        }
    }
}
