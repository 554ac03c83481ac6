namespace DordaVio.Api2
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Minute_info :  System.ComponentModel.INotifyPropertyChanged
    {
        private string _channel;
        private long? _timestamp;
        private string _md5sum;
        private string _path;
        private long? _size;
        private long? _video_units;
        private long? _audio_units;
        private long? _first_dts_video;
        private long? _last_dts_video;
        private long? _first_dts_audio;
        private long? _last_dts_audio;
        private long? _bytes_dropped;
        private long? _video_dropped;
        private long? _audio_dropped;

        [Newtonsoft.Json.JsonProperty("channel", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Channel
        {
            get { return _channel; }
            set
            {
                if (_channel != value)
                {
                    _channel = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("timestamp", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Timestamp
        {
            get { return _timestamp; }
            set
            {
                if (_timestamp != value)
                {
                    _timestamp = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("md5sum", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Md5sum
        {
            get { return _md5sum; }
            set
            {
                if (_md5sum != value)
                {
                    _md5sum = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("path", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Path
        {
            get { return _path; }
            set
            {
                if (_path != value)
                {
                    _path = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("size", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Size
        {
            get { return _size; }
            set
            {
                if (_size != value)
                {
                    _size = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("video_units", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Video_units
        {
            get { return _video_units; }
            set
            {
                if (_video_units != value)
                {
                    _video_units = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("audio_units", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Audio_units
        {
            get { return _audio_units; }
            set
            {
                if (_audio_units != value)
                {
                    _audio_units = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("first_dts_video", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? First_dts_video
        {
            get { return _first_dts_video; }
            set
            {
                if (_first_dts_video != value)
                {
                    _first_dts_video = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("last_dts_video", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Last_dts_video
        {
            get { return _last_dts_video; }
            set
            {
                if (_last_dts_video != value)
                {
                    _last_dts_video = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("first_dts_audio", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? First_dts_audio
        {
            get { return _first_dts_audio; }
            set
            {
                if (_first_dts_audio != value)
                {
                    _first_dts_audio = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("last_dts_audio", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Last_dts_audio
        {
            get { return _last_dts_audio; }
            set
            {
                if (_last_dts_audio != value)
                {
                    _last_dts_audio = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("bytes_dropped", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Bytes_dropped
        {
            get { return _bytes_dropped; }
            set
            {
                if (_bytes_dropped != value)
                {
                    _bytes_dropped = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("video_dropped", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Video_dropped
        {
            get { return _video_dropped; }
            set
            {
                if (_video_dropped != value)
                {
                    _video_dropped = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("audio_dropped", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public long? Audio_dropped
        {
            get { return _audio_dropped; }
            set
            {
                if (_audio_dropped != value)
                {
                    _audio_dropped = value;
                    RaisePropertyChanged();
                }
            }
        }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static Minute_info FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Minute_info>(data);
        }

        #pragma warning disable 1591

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #pragma warning restore 1591
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Cleanup_params :  System.ComponentModel.INotifyPropertyChanged 
    {
        private Cleanup_paramsMode? _mode;
        private int? _usage_threshold;

        [Newtonsoft.Json.JsonProperty("mode", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Cleanup_paramsMode? Mode
        {
            get { return _mode; }
            set
            {
                if (_mode != value)
                {
                    _mode = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("usage_threshold", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? Usage_threshold
        {
            get { return _usage_threshold; }
            set
            {
                if (_usage_threshold != value)
                {
                    _usage_threshold = value;
                    RaisePropertyChanged();
                }
            }
        }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static Cleanup_params FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Cleanup_params>(data);
        }

        #pragma warning disable 1591

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #pragma warning restore 1591
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Cleanup_result :  System.ComponentModel.INotifyPropertyChanged 
    {
        private int? _bytes_freed;
        private int? _files_deleted;

        [Newtonsoft.Json.JsonProperty("bytes_freed", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? Bytes_freed
        {
            get { return _bytes_freed; }
            set
            {
                if (_bytes_freed != value)
                {
                    _bytes_freed = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("files_deleted", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? Files_deleted
        {
            get { return _files_deleted; }
            set
            {
                if (_files_deleted != value)
                {
                    _files_deleted = value;
                    RaisePropertyChanged();
                }
            }
        }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static Cleanup_result FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Cleanup_result>(data);
        }

        #pragma warning disable 1591

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #pragma warning restore 1591
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Network_interface :  System.ComponentModel.INotifyPropertyChanged 
    {
        private bool? _dhcp_enabled;
        private string _ipaddr;
        private string _netmask;
        private string _gateway;
        private string _primary_dns;
        private string _secondary_dns;
        private string _phyaddr;
        private bool? _is_default;

        [Newtonsoft.Json.JsonProperty("dhcp_enabled", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? Dhcp_enabled
        {
            get { return _dhcp_enabled; }
            set
            {
                if (_dhcp_enabled != value)
                {
                    _dhcp_enabled = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("ipaddr", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Ipaddr
        {
            get { return _ipaddr; }
            set 
            {
                if (_ipaddr != value)
                {
                    _ipaddr = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("netmask", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Netmask
        {
            get { return _netmask; }
            set 
            {
                if (_netmask != value)
                {
                    _netmask = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("gateway", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Gateway
        {
            get { return _gateway; }
            set 
            {
                if (_gateway != value)
                {
                    _gateway = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("primary_dns", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Primary_dns
        {
            get { return _primary_dns; }
            set 
            {
                if (_primary_dns != value)
                {
                    _primary_dns = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("secondary_dns", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Secondary_dns
        {
            get { return _secondary_dns; }
            set 
            {
                if (_secondary_dns != value)
                {
                    _secondary_dns = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("phyaddr", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Phyaddr
        {
            get { return _phyaddr; }
            set 
            {
                if (_phyaddr != value)
                {
                    _phyaddr = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("is_default", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? Is_default
        {
            get { return _is_default; }
            set
            {
                if (_is_default != value)
                {
                    _is_default = value;
                    RaisePropertyChanged();
                }
            }
        }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static Network_interface FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Network_interface>(data);
        }

        #pragma warning disable 1591

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #pragma warning restore 1591
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Wifi_settings :  System.ComponentModel.INotifyPropertyChanged 
    {
        private bool? _enabled;
        private string _ssid;
        private Wifi_mode? _network_mode;
        private Wifi_auth? _authentication;
        private Wifi_enc? _encryption;
        private string _shared_key;

        [Newtonsoft.Json.JsonProperty("enabled", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? Enabled
        {
            get { return _enabled; }
            set 
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("ssid", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Ssid
        {
            get { return _ssid; }
            set 
            {
                if (_ssid != value)
                {
                    _ssid = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("network_mode", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Wifi_mode? Network_mode
        {
            get { return _network_mode; }
            set
            {
                if (_network_mode != value)
                {
                    _network_mode = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("authentication", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Wifi_auth? Authentication
        {
            get { return _authentication; }
            set
            {
                if (_authentication != value)
                {
                    _authentication = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("encryption", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Wifi_enc? Encryption
        {
            get { return _encryption; }
            set
            {
                if (_encryption != value)
                {
                    _encryption = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("shared_key", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Shared_key
        {
            get { return _shared_key; }
            set 
            {
                if (_shared_key != value)
                {
                    _shared_key = value;
                    RaisePropertyChanged();
                }
            }
        }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static Wifi_settings FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Wifi_settings>(data);
        }

        #pragma warning disable 1591

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #pragma warning restore 1591
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Wifi_network :  System.ComponentModel.INotifyPropertyChanged 
    {
        private string _ssid;
        private Wifi_mode? _network_mode;
        private Wifi_auth? _authetication;
        private Wifi_enc? _ecnryption;
        private int? _speed;
        private int? _signal_strength;

        [Newtonsoft.Json.JsonProperty("ssid", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string Ssid
        {
            get { return _ssid; }
            set 
            {
                if (_ssid != value)
                {
                    _ssid = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("network_mode", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Wifi_mode? Network_mode
        {
            get { return _network_mode; }
            set
            {
                if (_network_mode != value)
                {
                    _network_mode = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("authetication", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Wifi_auth? Authetication
        {
            get { return _authetication; }
            set
            {
                if (_authetication != value)
                {
                    _authetication = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("ecnryption", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Wifi_enc? Ecnryption
        {
            get { return _ecnryption; }
            set
            {
                if (_ecnryption != value)
                {
                    _ecnryption = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("speed", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? Speed
        {
            get { return _speed; }
            set
            {
                if (_speed != value)
                {
                    _speed = value;
                    RaisePropertyChanged();
                }
            }
        }

        [Newtonsoft.Json.JsonProperty("signal_strength", Required = Newtonsoft.Json.Required.DisallowNull, NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public int? Signal_strength
        {
            get { return _signal_strength; }
            set
            {
                if (_signal_strength != value)
                {
                    _signal_strength = value;
                    RaisePropertyChanged();
                }
            }
        }


        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }

        public static Wifi_network FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Wifi_network>(data);
        }

        #pragma warning disable 1591

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #pragma warning restore 1591
    }
}
