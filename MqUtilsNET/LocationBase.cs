namespace MqUtilsNET
{
    /// <summary>A place as an outside system describes it, from country down to a desk.</summary>
    public class LocationBase
    {
        public string Country { get; set; }
        public string City { get; set; }
        public string Building_School { get; set; }
        public string Floor { get; set; }
        public string Room { get; set; }
        public string RoomSubLocation { get; set; }
    }
}
