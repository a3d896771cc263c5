namespace MqCenCore
{
    /// <summary>What the Android app is sent.</summary>
    public static class AndroidApp
    {
        /// <summary>One item of the app's list.</summary>
        public class Response
        {
        }
    }
}
