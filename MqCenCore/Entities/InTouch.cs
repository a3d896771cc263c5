/*
 * Plain data classes exchanged with the fines app. Fines, fine types and locations go out, and
 * payments against fines come in.
 */
using System;
using System.Collections.Generic;

namespace MqCenCore.InTouchRequestResponseEntities
{
    /// <summary>A charge not paid in full, as the fines app shows it.</summary>
    public class FineResponse
    {
        public int fineId { get; set; }
        public int personId { get; set; }
        public string description { get; set; }
        public decimal amount { get; set; }
        /// <summary>
        /// Balance is what remains unpaid of amount, the charge's full sum.
        /// </summary>
        public decimal balance { get; set; }
        public DateTime date { get; set; }
        public int typeId { get; set; }
    }

    public class FineTypeResponse
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    public class LocationResponse
    {
        public int id { get; set; }
        public string name { get; set; }
    }

    /// <summary>A payment of a fine.</summary>
    public class ChargeUpdateRequest
    {
        public int fineId { get; set; }
        public decimal amount { get; set; }
    }

    public class ChargeUpdatesRequest
    {
        /// <summary>
        /// Starts as an empty list, so the list is not null unless null is set.
        /// </summary>
        public List<ChargeUpdateRequest> chargeUpdates { get; set; } = new List<ChargeUpdateRequest>();
    }
}
