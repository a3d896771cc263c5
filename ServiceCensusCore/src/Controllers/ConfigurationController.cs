/*
 * Reads and saves the add-assets configuration for the caller's web session. Get loads
 * AddAssetConfig through the SysChanges project and returns its settings as JSON. GetSettingsUI
 * loads the same settings and renders multi-choice HTML for either the possible fields or the
 * unique fields. Save writes the selected field captions into a record of the Configuration
 * project. AddAssets is the only supported id: any other id logs a warning and gives an empty
 * string or a false result.
 */
using Entities.Common;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class ConfigurationController : Controller
    {
        /// <summary>
        /// An empty string comes back both for an unsupported id and after any exception, so an
        /// empty body alone does not tell failure apart from missing data.
        /// </summary>
        [HttpGet]
        public string Get(int id)
        {
            string ret = "";
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                // Settings are read through the SysChanges project's session, while Save writes to
                // a record in the Configuration project.
                VNProject proj = session.Projects.Get(VNProject.ProjTemplate.SysChanges);

                if (id == (int)ConfigurationItem.ConfigurationData.AddAssets)
                {
                    AddAssetConfig addAssetConf = new AddAssetConfig(proj.Session);
                    addAssetConf.Load();
                    ret = VNString.JSON_Serialize(addAssetConf.Settings);
                }
                else
                {
                    MqEventLog.LogWarning("ID " + id + " is not a supported ID for getting.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        [HttpGet]
        public string GetSettingsUI(int id, string type, string selPossFlds, string selUniqFlds)
        {
            string ret = "";
            try
            {
                MqEventLog.LogInformation("GetSettingsUI " + id + ", type=" + type + ", selPossFlds=" + selPossFlds + ", selUniqFlds=" + selUniqFlds);
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(VNProject.ProjTemplate.SysChanges);
                if (id == (int)ConfigurationItem.ConfigurationData.AddAssets)
                {
                    AddAssetConfig addAssetConf = new AddAssetConfig(proj.Session);
                    addAssetConf.Load();
                    ret = GetMCFieldUI_AddAssets(addAssetConf.Settings, type, selPossFlds, selUniqFlds);
                }
                else
                {
                    MqEventLog.LogWarning("ID " + id + " is not a supported ID for getting.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ret;
        }

        /// <summary>
        /// With type "1", all possible fields are listed and the selected ones are marked. With
        /// type "2", only unique-capable fields that are also among the selected possible fields
        /// are listed, and the selected unique ones are marked. Any other type returns an empty
        /// string. Example: selPossFlds "3,7" with AllPossibleUniqueFields IDs 3 and 5 gives a
        /// type-2 list holding only field 3.
        /// </summary>
        private string GetMCFieldUI_AddAssets(AddAssetSettings settings, string type, string selPossFlds, string selUniqFlds)
        {
            string ret = "";
            List<string> selPossFldsIDList;
            MultiChoiceUI multiChoiceUI = new MultiChoiceUI();

            if (!string.IsNullOrEmpty(selPossFlds))
            {
                // Entries are kept exactly as sent, so "3, 7" yields " 7", and that string will
                // not match field 7 in the type-2 filter.
                selPossFldsIDList = selPossFlds.Split(',').ToList();
            }
            else
            {
                selPossFldsIDList = new List<string>();

                // No IDs were sent, so the stored selection seeds the list.
                foreach (FieldSimple fld in settings.SelectedPossibleFields)
                {
                    selPossFldsIDList.Add(fld.ID.ToString());
                }
            }

            if (type == "1")
            {
                ret = multiChoiceUI.GetHTML(settings.AllPossibleFields, selPossFldsIDList, type);
            }
            else if (type == "2")
            {
                List<FieldSimple> selPossFlds2 = new List<FieldSimple>();
                foreach (FieldSimple fld in settings.AllPossibleUniqueFields)
                {
                    // IDs are matched as strings, by comparing against fld.ID.ToString().
                    if (selPossFldsIDList.Exists(x => x == fld.ID.ToString()))
                    {
                        selPossFlds2.Add(fld);
                    }
                }

                List<string> selUniqFldsIDList;
                if (!string.IsNullOrEmpty(selUniqFlds))
                {
                    // Unique selections from the client take precedence over the stored ones, in
                    // the same way as the possible fields above.
                    selUniqFldsIDList = selUniqFlds.Split(',').ToList();
                }
                else
                {
                    selUniqFldsIDList = new List<string>();

                    foreach (FieldSimple fld in settings.SelectedUniqueFields)
                    {
                        selUniqFldsIDList.Add(fld.ID.ToString());
                    }
                }
                ret = multiChoiceUI.GetHTML(selPossFlds2, selUniqFldsIDList, type);
            }

            return ret;
        }

        /// <summary>
        /// The record whose ID equals the configuration id is read from the Configuration project,
        /// its two add-asset fields are filled, and the record is updated only when the conversion
        /// succeeded. Result is false for an unsupported id, for a failed conversion or after an
        /// exception, but only an exception sets ErrorCodes.
        /// </summary>
        [HttpPost]
        public OperationResult<string> Save(int id, AddAssetSettings request)
        {
            OperationResult<string> ret = new OperationResult<string>();

            try
            {
                bool needSave = false;

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(VNProject.ProjTemplate.Configuration);
                // The record is looked up before the id check, so an unsupported id still reaches
                // GetRecord.
                DtsRecord rec = proj.Records.GetRecord(id, false);
                FieldValueCollection addAssetConfVals = rec.FieldValuesToSave();

                if (id == (int)ConfigurationItem.ConfigurationData.AddAssets)
                {
                    needSave = ConvertAddAssetSettings(request, ref addAssetConfVals);
                }
                else
                {
                    MqEventLog.LogWarning("ID " + id + " is not a supported ID for saving.");
                }

                if (needSave)
                {
                    MqEventLog.LogInformation("Saving setting " + id + " with " + addAssetConfVals.ToStringIDs());
                    rec.Update(addAssetConfVals);
                }

                ret.Result = needSave;

                // Only the success path reaches this call; the catch block skips it.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                ret.Result = false;
                ret.ErrorCodes = Entities.Common.HelpersTools.GetErrorCode(Entities.Common.ErrorId.OperationError, ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// Field captions are stored, not IDs. A null list leaves its MultiChoiceValues empty, but
        /// both fields are still added. The method returns false only when an exception is thrown
        /// while building the values or adding them.
        /// </summary>
        private bool ConvertAddAssetSettings(AddAssetSettings request, ref FieldValueCollection fldVals)
        {
            bool ret = false;

            try
            {
                MultiChoiceValues values = new MultiChoiceValues();
                
                if (request.SelectedPossibleFields != null)
                {
                    foreach (FieldSimple fld in request.SelectedPossibleFields)
                    {
                        values.Values.Add(fld.Caption);
                    }
                }
                
                MultiChoiceValues uniqValues = new MultiChoiceValues();

                if (request.SelectedUniqueFields != null)
                {
                    foreach (FieldSimple fld in request.SelectedUniqueFields)
                    {
                        uniqValues.Values.Add(fld.Caption);
                    }
                }

                fldVals.Add(ConfigurationItem.DtsFields.AddAssetsFields, values.GetValue());
                fldVals.Add(ConfigurationItem.DtsFields.AddAssetsUniqueFields, uniqValues.GetValue());

                ret = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            
            return ret;
        }

    }
}
