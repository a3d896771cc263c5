/*
 * Maps JAMF computer records into asset records. The class is its own source type: sync copies id
 * and name from a JAMFComputers item into this instance, and Convert then copies them from a
 * source instance onto an AssetBase.
 */
using System;
using MqCenCore;
using MqUtilsNET;
namespace RecordImporter
{
    public partial class JAMFComputer : AssetConverter<JAMFComputer, JAMFComputers>
    {
        public JAMFComputer(VNProject assetProject, ImportRule importRule) : base(assetProject.Session, importRule)
        {
            this.assetProject = assetProject;
            this.ImportRule = importRule;
           
        }

        public bool Convert(JAMFComputer assetSrc, AssetBase assetToImport)
        {
            bool ret = false;

            try
            {
                if (assetSrc != null && assetToImport != null)
                {
                    MqEventLog.LogInformation("Converting: " + assetSrc);
                    // id is turned into text for ExternalID. Convert returns false without
                    // changing anything when either argument is null.
                    assetToImport.ExternalID = assetSrc.id.ToString();
                    assetToImport.Name = assetSrc.name;
                    ret = true;
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }

            return ret;
        }

        public bool sync(JAMFComputers comp)
        {
            bool result = false;
            try
            {
                // The type test is false for null, so a null argument returns false and leaves id
                // and name unchanged.
                if (comp is JAMFComputers)
                {
                   id = comp.id;
                   name = comp.name;
                    result = true;
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }
            return result;
        }
    }
}
