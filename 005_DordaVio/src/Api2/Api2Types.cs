using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DordaVio.Api2
{
    // Value sets of the device API that the data classes name; no caller reads their values.
    public enum Cleanup_paramsMode { }
    public enum Wifi_mode { }
    public enum Wifi_auth { }
    public enum Wifi_enc { }
    public enum Time_settingsMode { }
    public enum Mmc_statusState { }
    public enum Mmc_format_infoState { }
    public enum Component_versionsUpdate_type { }
    public enum User_eventType { }
    public enum Sys_event_type { }
    public enum Alarm_type { }

    public class Anonymous { }
    public class Anonymous2 { }
    public class Anonymous3 { }

    /// <summary>
    /// The device's streams: the name is part of its channel names ("-main", "-sub"), the value
    /// the index in a stream list.
    /// </summary>
    public enum Stream_type
    {
        Main = 0,
        Sub = 1
    }

    public enum Status_respStatus
    {
        Ok,
        Error
    }

    public class Status_resp
    {
        [JsonProperty("status", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter), true)]
        public Status_respStatus? Status { get; set; }

        [JsonProperty("errmsg", NullValueHandling = NullValueHandling.Ignore)]
        public string Errmsg { get; set; }
    }

    public class Manual_body
    {
        [JsonProperty("enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Enabled { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        [JsonProperty("duration", NullValueHandling = NullValueHandling.Ignore)]
        public int? Duration { get; set; }
    }

    public class System_time
    {
        /// <summary>
        /// The device clock in unix seconds.
        /// </summary>
        [JsonProperty("time", NullValueHandling = NullValueHandling.Ignore)]
        public long? Time { get; set; }
    }
}
