namespace GaldaVex.Plugin
{
    public static class PluginResult
    {
        /// <summary>
        /// The status that a success callback sends to the page.
        /// </summary>
        public enum Status
        {
            OK = 1
        }
    }

    /// <summary>
    /// The statuses that the plugins send to the page: OK with a success, Unknow with an error.
    /// </summary>
    public enum NavigateStatus
    {
        OK = 1,
        Unknow = 9
    }
}
