/*
 * Adds an optional redirect target and a message to the OperationResult returned to clients.
 */
using Entities.Common;

namespace ServiceCensusCore.RequestResponseEntities
{
    public class StandardResponse : OperationResult
    {
        public string Redirect { get; set; }
        public string Message { get; set; }
    }
}
