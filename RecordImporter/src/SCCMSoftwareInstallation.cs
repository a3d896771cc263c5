/*
 * Declares an empty class with only a parameterless constructor.
 */
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
        public SCCMSoftwareInstallation()
        { 
        }
    }
}
