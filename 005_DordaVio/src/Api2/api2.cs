namespace DordaVio.Api2 {
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Time_settings : INotifyPropertyChanged
    {
        private Time_settingsMode? _mode;
        
        private int? _utc_offset;
        
        private ObservableCollection<Anonymous> _ntp_servers;
        
        [JsonProperty("mode", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Time_settingsMode? Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                if ((_mode != value))
                {
                    _mode = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("utc_offset", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public int? Utc_offset
        {
            get
            {
                return _utc_offset;
            }
            set
            {
                if ((_utc_offset != value))
                {
                    _utc_offset = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("ntp_servers", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public ObservableCollection<Anonymous> Ntp_servers
        {
            get
            {
                return _ntp_servers;
            }
            set
            {
                if ((_ntp_servers != value))
                {
                    _ntp_servers = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static Time_settings FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Time_settings>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Mmc_info : INotifyPropertyChanged
    {
        private long? _capacity;
        
        private string _device;
        
        private int? _logical_sector_size;
        
        private int? _physical_sector_size;
        
        private string _name;
        
        private string _cid;
        
        private ObservableCollection<Anonymous2> _partitions;
        
        [JsonProperty("capacity", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public long? Capacity
        {
            get
            {
                return _capacity;
            }
            set
            {
                if ((_capacity != value))
                {
                    _capacity = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("device", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Device
        {
            get
            {
                return _device;
            }
            set
            {
                if ((_device != value))
                {
                    _device = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("logical_sector_size", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public int? Logical_sector_size
        {
            get
            {
                return _logical_sector_size;
            }
            set
            {
                if ((_logical_sector_size != value))
                {
                    _logical_sector_size = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("physical_sector_size", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public int? Physical_sector_size
        {
            get
            {
                return _physical_sector_size;
            }
            set
            {
                if ((_physical_sector_size != value))
                {
                    _physical_sector_size = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("name", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if ((_name != value))
                {
                    _name = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("cid", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Cid
        {
            get
            {
                return _cid;
            }
            set
            {
                if ((_cid != value))
                {
                    _cid = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("partitions", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public ObservableCollection<Anonymous2> Partitions
        {
            get
            {
                return _partitions;
            }
            set
            {
                if ((_partitions != value))
                {
                    _partitions = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static Mmc_info FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Mmc_info>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Mmc_status : INotifyPropertyChanged
    {
        private string _device;
        
        private string _cid;
        
        private string _fs;
        
        private string _mount_point;
        
        private string _mount_options;
        
        private bool? _read_onle;
        
        private long? _capacity;
        
        private int? _usage;
        
        private Mmc_statusState? _state;
        
        private int? _last_check_time;
        
        [JsonProperty("device", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Device
        {
            get
            {
                return _device;
            }
            set
            {
                if ((_device != value))
                {
                    _device = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("cid", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Cid
        {
            get
            {
                return _cid;
            }
            set
            {
                if ((_cid != value))
                {
                    _cid = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("fs", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Fs
        {
            get
            {
                return _fs;
            }
            set
            {
                if ((_fs != value))
                {
                    _fs = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("mount_point", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Mount_point
        {
            get
            {
                return _mount_point;
            }
            set
            {
                if ((_mount_point != value))
                {
                    _mount_point = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("mount_options", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Mount_options
        {
            get
            {
                return _mount_options;
            }
            set
            {
                if ((_mount_options != value))
                {
                    _mount_options = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("read_onle", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public bool? Read_onle
        {
            get
            {
                return _read_onle;
            }
            set
            {
                if ((_read_onle != value))
                {
                    _read_onle = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("capacity", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public long? Capacity
        {
            get
            {
                return _capacity;
            }
            set
            {
                if ((_capacity != value))
                {
                    _capacity = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("usage", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public int? Usage
        {
            get
            {
                return _usage;
            }
            set
            {
                if ((_usage != value))
                {
                    _usage = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("state", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Mmc_statusState? State
        {
            get
            {
                return _state;
            }
            set
            {
                if ((_state != value))
                {
                    _state = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("last_check_time", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public int? Last_check_time
        {
            get
            {
                return _last_check_time;
            }
            set
            {
                if ((_last_check_time != value))
                {
                    _last_check_time = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static Mmc_status FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Mmc_status>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Mmc_format_info : INotifyPropertyChanged
    {
        private int? _progress;
        
        private long? _start_time;
        
        private Mmc_format_infoState? _state;
        
        private string _error;
        
        [JsonProperty("progress", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public int? Progress
        {
            get
            {
                return _progress;
            }
            set
            {
                if ((_progress != value))
                {
                    _progress = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("start_time", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public long? Start_time
        {
            get
            {
                return _start_time;
            }
            set
            {
                if ((_start_time != value))
                {
                    _start_time = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("state", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Mmc_format_infoState? State
        {
            get
            {
                return _state;
            }
            set
            {
                if ((_state != value))
                {
                    _state = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("error", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                if ((_error != value))
                {
                    _error = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static Mmc_format_info FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Mmc_format_info>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Component_versions : INotifyPropertyChanged
    {
        private Component_versionsUpdate_type? _update_type;
        
        private int? _timestamp;
        
        private ObservableCollection<Anonymous3> _components;
        
        [JsonProperty("update_type", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Component_versionsUpdate_type? Update_type
        {
            get
            {
                return _update_type;
            }
            set
            {
                if ((_update_type != value))
                {
                    _update_type = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("timestamp", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public int? Timestamp
        {
            get
            {
                return _timestamp;
            }
            set
            {
                if ((_timestamp != value))
                {
                    _timestamp = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("components", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public ObservableCollection<Anonymous3> Components
        {
            get
            {
                return _components;
            }
            set
            {
                if ((_components != value))
                {
                    _components = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static Component_versions FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Component_versions>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class User_event : INotifyPropertyChanged
    {
        private User_eventType? _type;
        
        private string _data;
        
        [JsonProperty("type", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public User_eventType? Type
        {
            get
            {
                return _type;
            }
            set
            {
                if ((_type != value))
                {
                    _type = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("data", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Data
        {
            get
            {
                return _data;
            }
            set
            {
                if ((_data != value))
                {
                    _data = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static User_event FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<User_event>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class System_event : INotifyPropertyChanged
    {
        private string _id;
        
        private Sys_event_type? _type;
        
        private double? _timestamp;
        
        private object _properties;
        
        [JsonProperty("id", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                if ((_id != value))
                {
                    _id = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("type", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Sys_event_type? Type
        {
            get
            {
                return _type;
            }
            set
            {
                if ((_type != value))
                {
                    _type = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("timestamp", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public double? Timestamp
        {
            get
            {
                return _timestamp;
            }
            set
            {
                if ((_timestamp != value))
                {
                    _timestamp = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("properties", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public object Properties
        {
            get
            {
                return _properties;
            }
            set
            {
                if ((_properties != value))
                {
                    _properties = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static System_event FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<System_event>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Alarm_event : INotifyPropertyChanged
    {
        private string _id;
        
        private Alarm_type? _type;
        
        private double? _timestamp;
        
        private double? _duration;
        
        private bool? _active;
        
        [JsonProperty("id", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                if ((_id != value))
                {
                    _id = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("type", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public Alarm_type? Type
        {
            get
            {
                return _type;
            }
            set
            {
                if ((_type != value))
                {
                    _type = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("timestamp", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public double? Timestamp
        {
            get
            {
                return _timestamp;
            }
            set
            {
                if ((_timestamp != value))
                {
                    _timestamp = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("duration", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public double? Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if ((_duration != value))
                {
                    _duration = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("active", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public bool? Active
        {
            get
            {
                return _active;
            }
            set
            {
                if ((_active != value))
                {
                    _active = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static Alarm_event FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Alarm_event>(data);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "9.10.27.0 (Newtonsoft.Json v9.0.0.0)")]
    public class Stored_interval : INotifyPropertyChanged
    {
        private double? _first;
        
        private double? _last;
        
        [JsonProperty("first", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public double? First
        {
            get
            {
                return _first;
            }
            set
            {
                if ((_first != value))
                {
                    _first = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        [JsonProperty("last", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public double? Last
        {
            get
            {
                return _last;
            }
            set
            {
                if ((_last != value))
                {
                    _last = value;
                    RaisePropertyChanged();
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        
        public string ToJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
        
        public static Stored_interval FromJson(string data)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Stored_interval>(data);
        }
    }
}
