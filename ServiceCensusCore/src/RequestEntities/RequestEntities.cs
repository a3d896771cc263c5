/*
 * The request and payload shapes that the service controllers bind from JSON or serialize to JSON.
 * Types that derive from JsonEntityBase return their JSON form from ToString; the rest are plain
 * property bags. FieldSimple and AddAssetSettings carry the add-asset configuration in both
 * directions: ConfigurationController serializes them for the client, matches fields by ID and
 * stores each Caption when saving.
 */
using System;
using System.Collections.Generic;
using System.Web;
using MqCenCore;
using MqUtilsNET;
using CyneZo;

namespace ServiceCensusCore.RequestEntities
{
	public class JsonEntityBase
	{
		/// <summary>
		/// Overriding ToString lets a request be written straight into text, for example a log
		/// line, as JSON.
		/// </summary>
		public override string ToString()
		{
			return MqUtilsNET.VNString.JSON_Serialize(this);
		}
	}

	public class DtsRecordBatchRequest : JsonEntityBase
	{
		public int UserID { get; set; }
		public int Project { get; set; }
		public int[] RecordIDs { get; set; }
	}

	public class GetListRequest : JsonEntityBase
	{
		public int QueryID { get; set; }
		public int LayoutID { get; set; }
		public int SortID { get; set; }
		public int FieldTemplate { get; set; }
	}

	public class GetListForDtsFieldRequest : JsonEntityBase
	{
		public int FieldID { get; set; }
		public int DtsRecordID { get; set; }
	}

	public class FindDtsRecordRequest : JsonEntityBase
	{
		public string MatchKey { get; set; }
		public int[] SearchInFields { get; set; }
		public int LayoutID { get; set; }
		public int ViewID { get; set; }
		public string AdditionalWhere { get; set; }
	}

	public class DTSAssetsRequest : JsonEntityBase
	{
		public int UserID { get; set; }
		public int Project { get; set; }
		public int ViewID { get; set; }
		public string[] Values { get; set; }
		public int CheckOption { get; set; }
		public int AllocatedTo { get; set; }
		public int DoApply { get; set; }
		public int AllowAssign { get; set; }
	}

	public class DtsRecordAdd : JsonEntityBase
	{
		public List<MqCenCore.FieldValue> FieldValues { get; set; }
	}

	public class DeviceMonitorRequest : JsonEntityBase
	{
		public decimal LocationLatitude { get; set; }
		public decimal LocationLongitude { get; set; }
		public string Device { get; set; }
		public string User { get; set; }
	}

	/// <summary>
	/// ConfigurationController compares ID as text in its unique-field filter, and Save stores
	/// Caption rather than ID.
	/// </summary>
	public class FieldSimple
	{
		public int ID { get; set; }
		public string Caption { get; set; }
	}

	/// <summary>
	/// Get fills all four lists from the stored configuration. Save reads only the two Selected
	/// lists, and either of them may arrive as null.
	/// </summary>
	public class AddAssetSettings
	{
		public List<FieldSimple> AllPossibleFields { get; set; }
		public List<FieldSimple> SelectedPossibleFields { get; set; }
		/// <summary>
		/// The unique-field picker offers only those fields in this list that are also in
		/// SelectedPossibleFields.
		/// </summary>
		public List<FieldSimple> AllPossibleUniqueFields { get; set; }
		public List<FieldSimple> SelectedUniqueFields { get; set; }
	}

	public class AddAssetItem
	{
		public string CommonFieldVals { get; set; }
	}

	/// <summary>
	/// UniqueFields names the fields that the values in UniqueFieldVals refer to.
	/// </summary>
	public class AddAssetItems
	{
		public string CommonFieldVals { get; set; }
		public string UniqueFieldVals { get; set; }
		public List<FieldSimple> UniqueFields { get; set; }
	}

	public class QueryDetails
	{
		public string Name { get; set; }
		public bool IsGlobal { get; set; }
		public List<MqCenCore.ConditionExpression> Conditions { get; set; }
		public bool ConditionsCanBeModified { get; set; }
		public string ConditionsStr { get; set; }
		public int DefaultSort { get; set; }
		public int DefaultLayout { get; set; }
		public int ViewID { get; set; }
		public int ID { get; set; }
	}

	public class SecuredObjDetails
	{
		public string Group { get; set; }
    }

	/// <summary>
	/// GetAll in FeaturesController returns a list of these, holding one entry per ID.
	/// </summary>
	public class Feature
	{
		public int ID { get; set; }
		public string Name { get; set; }
	}

	public class FileOperation
	{
		public int TargetSystem { get; set; }
		public string Source { get; set; }
		public string Target { get; set; }
		public int Operation { get; set; }
	}

	public class MailIntegrationRule
	{
		public int ProjectID { get; set; }
		public int IntegrationID { get; set; }
		public int RuleID { get; set; }
	}

	public class GetDataRequest : JsonEntityBase
	{
		public string Srch { get; set; }
		public int[] SrchFlds { get; set; }
		public int ProjID { get; set; }
		public int ViewID { get; set; }
    }

	public class BusinessRule
	{
		public int ProjectID { get; set; }
		public int Type { get; set; }
		public int RuleID { get; set; }
    }

	public class BusinessRuleDtsRecord
    {
		public int DtsRecordID { get; set; }
		public BusinessRule BusinessRule { get; set; }
    }

	/// <summary>
	/// MSAzureAuthEnabled is a string, not a bool, so clients receive it as text.
	/// </summary>
	public class LogonPageResponse
    {
		public string GoogleClientID { get; set; }
		public string GoogleAPIKey { get; set; }
		public string MSAzureAuthEnabled { get; set; }
	}
}
