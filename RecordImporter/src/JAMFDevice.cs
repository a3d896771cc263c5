/*
 * Builds an asset converter for JAMF devices and binds it to a project's session and an import
 * rule.
 */
using MqCenCore;
using MqHRITActionExec;
using MqUtilsNET;

namespace RecordImporter
{
    /// <summary>
    /// Asset converter for JAMF devices.
    /// </summary>
    public partial class JAMFDevice : AssetConverter<JAMFDevice, JAMFDevices>
    {
        public JAMFDevice(VNProject assetProject, ImportRule importRule)
            : base(assetProject.Session, importRule)
        {
            _assetProject = assetProject;
            // The session comes from the project, the same one already passed to the base
            // constructor.
            _session = _assetProject.Session;
            _importRule = importRule;
        }

        private ImportRule ImportRule
        {
            get
            {
                return _importRule;
            }
            set
            {
                _importRule = value;
            }
        }
    }
}
