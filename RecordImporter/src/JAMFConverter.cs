/*
 * Maps JAMFComputers entries onto AssetBase objects for import. The generic row methods do no
 * work: column conversion does nothing, source-value conversion reports false and validation
 * accepts everything. Convert copies id and name only when the service set through setImportType
 * or the service property is MobileDevices. For any other service, or for a null source or target,
 * it returns false.
 */
using System;
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using MqCenCore;
using MqUtilsNET;
using Microsoft.Graph;
using CyneZo;
using RecordImporter;

namespace RecordImporter
{
    class JAMFConverter
    {
        private MqCensusSessionCore _session;
        private ImportRule _importRule;
        /// <summary>
        /// Selects what Convert does; it holds the enum's default value until it is set.
        /// </summary>
        public JAMFProvider.Services service { get; set; }


        public ImportRule ImportRule
        {
            get { return _importRule; }
            set { _importRule = value; }
        }

      

        public JAMFConverter(MqCensusSessionCore session, ImportRule importRule)
        {
            _session = session;
            _importRule = importRule;
        }
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {

        }



        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        public bool Convert(JAMFComputers sourceObj, AssetBase targetObject)
        {
            return Convert(sourceObj, targetObject, service);
        }

        /// <summary>
        /// The id is written as a string, so id 42 becomes ExternalID "42". Exceptions are logged
        /// and leave the result false.
        /// </summary>
        private bool Convert(JAMFComputers assetSrc, AssetBase assetToImport, JAMFProvider.Services service)
        {
            bool retVal = false;
            if (service == JAMFProvider.Services.MobileDevices)
            {
                try
                {
                    if (assetSrc != null && assetToImport != null)
                    {
                        MqEventLog.LogInformation("Converting: " + assetSrc);
                        assetToImport.ExternalID =  assetSrc.id.ToString();
                        assetToImport.Name = assetSrc.name;


                        retVal = true;
                    }
                }
                catch (Exception e)
                {
                    MqEventLog.LogError(e);
                }
            }

            return retVal;
        }

        public bool ValidateAdd(JAMFComputers sourceObj)
        {
            return true;
        }

        public void setImportType(JAMFProvider.Services serviceR)
        {
            service = serviceR;
        }



    }
}
