/*
 * Builds the XML list shown for a list-type field of one record. The field and record are looked
 * up in the project, wrapped in DtsField_DtsRecordList to get the data-list settings, and those
 * settings are rendered by a ListGrid over the list's data source project.
 */
using MqCenCore;
using System;
using System.Web.Mvc;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;

namespace ServiceCensusCore.Controllers
{
    public class UIListController : Controller
    {
        // GET: UIList
        public ActionResult Index()
        {
            return View();
        }

        [HttpGet]
        public string GetListXML(string project, GetListForDtsFieldRequest request)
        {
            string outXml = "";
            try
            {
                MqEventLog.LogInformation("Getting list for Project:" + project + "\nRequest:" + request.ToString());

                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                // The project is opened with withCommit set to false.
                VNProject proj = session.OpenProject(project, withCommit: false);

                if (proj != null && proj.Fields.Exists(request.FieldID))
                {
                    var field = proj.Fields.GetField(request.FieldID);
                    var record = proj.Records.GetRecord(request.DtsRecordID, false);
                    DtsField_DtsRecordList dl = new DtsField_DtsRecordList(record, field);
                    var dataListInfo = dl.GetDataListInfo();
                    // Choice-field values in the conditions are not matched by name.
                    dataListInfo.Conditions.ValueOfChoiceFieldsByName = false;
                    // The condition parameters are filled with the record ID, so the list is
                    // limited to entries tied to that record.
                    dataListInfo.Conditions.ReplaceParameters(dl.DataSourceProject, new string[] { request.DtsRecordID.ToString() });
                    dataListInfo.AddRecordURL = true;
                    ListGrid generator = new ListGrid(dl.DataSourceProject);
                    outXml = generator.GetXMLList(dataListInfo);
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                // On failure the exception message is returned in place of XML; an unknown field
                // returns an empty string.
                outXml = ex.Message;
            }

            return outXml;
        }
    }
}
