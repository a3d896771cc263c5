/*
 * Response shapes grouped as nested classes of ResponseEntities, which holds no data of its own.
 * AddAssetsResponse carries a list of AddAssetResult entries, each pairing the values that failed
 * with an error message.
 */
using System.Collections.Generic;
using System.Web;

namespace ServiceCensusCore.RequestResponseEntities
{
	public class ResponseEntities
	{
		public ResponseEntities()
		{
		}

		public class SQEField
		{
			public string value { get; set; }
			public string field { get; set; }
		}

		public class RecData
		{
			public int id { get; set; }
			public string xml { get; set; }
			public int numRecsFound { get; set; }
		}

		public class DateFilterRequest
		{
			public string fromDate { get; set; }
		}

		public class AddAssetsResponse
		{
			public List<AddAssetResult> Errors { get; set; }

			public class AddAssetResult
			{
				public string FailedVals { get; set; }
				public string ErrorMsg { get; set; }
			}
        }
	}
}
