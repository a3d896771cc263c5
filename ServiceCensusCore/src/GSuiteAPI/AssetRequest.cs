namespace GSuiteAPI
{
    /// <summary>An asset's values to send to its Google device (-5555: no location, no person).</summary>
    public class AssetRequest
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
        public string AssetTag { get; set; }
        public string Notes { get; set; }
        public int Location { get; set; }
        public int AllocatedToPerson { get; set; }
    }
}
