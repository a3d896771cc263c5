/*
 * Identifies a client file upload; WebExternalDataGateway.SaveUploadedFile reads these values to
 * place it.
 */
using MqUtilsNET;
using System.Web;

namespace ServiceCensusCore
{
	public class DataFileRequest
	{
		public string ComputerHTTPID { get; set; }
		public string FileName { get; set; }
		public string AssetID { get; set; }
		public string SubFolder { get; set; }
		public string ImportRuleID { get; set; }

	}
}
