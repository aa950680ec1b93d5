namespace LoggingSDK
{
    /// <summary>
    /// One ETW channel to capture. Name is the key into Preset.PredefinedGuids.
    /// </summary>
    internal class LogChannelItem
    {
        /// <summary>
        /// ETW 캡처의 채널 이름 (ex. MultiControlSettings_Channel)
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// ETW 캡처 채널의 접두어 (ex. Settings)
        /// </summary>
        public string Prefix { get; set; }
    }
}
