using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Common
{
    /// <summary>What an API call answers: whether it worked and, when not, why.</summary>
    public class OperationResult
    {
        public bool Result { get; set; }
        public IEnumerable<ErrorCode> ErrorCodes { get; set; } = new List<ErrorCode>();

        /// <summary>The answer as JSON, which is what an MVC action returning it sends.</summary>
        public override string ToString()
        {
            return this.JSON_Serialize();
        }
    }

    /// <summary>An API answer that carries data.</summary>
    public class OperationResult<T> : OperationResult
    {
        public T Data { get; set; }
    }

    public enum ErrorId
    {
        Unkown = 0,
        UnexpectedException = 1,
        OperationError = 2,
        UpdateRecord = 3,
        NoMatchFound = 4
    }

    /// <summary>One error of an API answer; Key and KeyName name the value it is about.</summary>
    public class ErrorCode
    {
        public ErrorId ErrorId { get; set; }
        public string ErrorMessage { get; set; }
        public string Key { get; set; }
        public string KeyName { get; set; }
    }

    public static class HelpersTools
    {
        public static IEnumerable<ErrorCode> GetErrorCode(ErrorId errorId, string message)
        {
            return GetErrorCode(errorId, new[] { message });
        }

        /// <summary>One error of the kind per message.</summary>
        public static IEnumerable<ErrorCode> GetErrorCode(ErrorId errorId, IEnumerable<string> messages)
        {
            return messages.Select(m => new ErrorCode { ErrorId = errorId, ErrorMessage = m }).ToList();
        }
    }
}
