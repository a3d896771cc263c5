using MqCenCore;
using System.Collections.Generic;

namespace Entities.Request
{
    /// <summary>Whether a request holds what its action needs, and what it lacks.</summary>
    public class ValidationResult
    {
        public List<string> Messages { get; } = new List<string>();

        public bool IsOk
        {
            get { return Messages.Count == 0; }
        }

        internal ValidationResult Require(bool condition, string message)
        {
            if (!condition)
            {
                Messages.Add(message);
            }
            return this;
        }
    }

    /// <summary>The records of a project found at a location (by its name).</summary>
    public class FindIdRequest
    {
        public string ProjectName { get; set; }
        public string Location { get; set; }

        public ValidationResult Validate()
        {
            return new ValidationResult().Require(!string.IsNullOrEmpty(ProjectName), "ProjectName is required")
                .Require(!string.IsNullOrEmpty(Location), "Location is required");
        }
    }

    /// <summary>A record of a project and values of its fields.</summary>
    public class RecordFieldsRequest
    {
        public string ProjectName { get; set; }
        public int RecordId { get; set; }
        public List<FieldValue> fieldValues { get; set; } = new List<FieldValue>();

        public ValidationResult Validate()
        {
            return new ValidationResult().Require(!string.IsNullOrEmpty(ProjectName), "ProjectName is required")
                .Require(RecordId > 0, "RecordId is required");
        }
    }

    /// <summary>Values of fields to set on records of a project.</summary>
    public class DTSRecordsRequest
    {
        public int ProjectID { get; set; }
        public List<int> RecordIDs { get; set; } = new List<int>();
        public List<FieldValue> FieldValues { get; set; } = new List<FieldValue>();
    }
}

namespace Entities.Response
{
    /// <summary>The IDs of the records found.</summary>
    public class FindIdResponse
    {
        public List<int> IdCollection { get; set; } = new List<int>();
    }
}
