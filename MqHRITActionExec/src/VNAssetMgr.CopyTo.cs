namespace MqHRITActionExec
{
    using System.Linq;

    using MqCenCore;

    using CyneZo;
    using MqCenX20;

    public partial class VNAssetMgr
    {
        private MqCensusSessionCore _session;

        /// <summary>Fields of a request that are its own, not details of the requested asset.</summary>
        private static readonly int[] RequestOnlyFields =
        {
            Asset.DtsFields.Name.ID, Asset.DtsFields.SerialNumber.ID, Asset.DtsFields.AssetTag.ID, Asset.DtsFields.Status.ID, Asset.DtsFields.Asset_Class_ID.ID,
            Asset.DtsFields.Number_Requested.ID, Asset.DtsFields.Allocated_To_Person.ID, Asset.DtsFields.Submitter.ID,
            Asset.DtsFields.ExternalID.ID, Asset.DtsFields.ExternalID_Excel.ID
        };

        /// <summary>Copies the request's details (its non-empty fields but its own) to the asset; false when either is not there.</summary>
        private bool CopyTo(int fromRecID, int toRecID, CMqProject project)
        {
            VNProject assets = _session.Projects.Get(MqUtilsNET.MqCenUtils.IfNullL(project.ProjectID));
            DtsRecord from = assets?.Records.GetRecord(fromRecID);
            DtsRecord to = assets?.Records.GetRecord(toRecID);
            if (from == null || to == null)
            {
                return false;
            }
            int[] details = assets.Fields.Where(f => f.Name != DBTable.DEFAULT_FLD_ID && !RequestOnlyFields.Contains(f.ID)).Select(f => f.ID).ToArray();
            FieldValueCollection values = to.FieldValuesToSave();
            values.Add(from.GetFieldValues(details).List.Where(v => !MqUtilsNET.MqCenUtils.IsNullOrEmpty(v.Value)).ToList());
            return to.Update(values);
        }
    }
}
