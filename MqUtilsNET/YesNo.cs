namespace MqUtilsNET
{
    /// <summary>The yes/no values the product stores as numbers.</summary>
    public static class YesNo
    {
        public enum Values
        {
            No = 0,
            Yes = 1, YES = 1, YES_SETTING = 1
        }
    }
}
