/*
 * Wraps one device's JSON description, together with a credentials store, and exposes typed views
 * of it. Every instance property re-reads the JSON on each access; only the API client created in
 * the constructor is held. The "api_version" value decides the device type. That type chooses how
 * stream URLs are built: through the API client, from the RTSP URI stored in the JSON, or from
 * configuration templates whose placeholders are filled in. Name helpers build room names from the
 * grabber fields and a configurable template. Status members derive offline, recording and
 * broadcast state and merge error texts, and many of them turn exceptions into empty or default
 * results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZalneTo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LoggerLib;
using ConfigLib;
using LanguageLib;
using BaseLib;
using DordaVio.Api2;
using System.Net;

namespace DordaVio.StreamsWrapper
{
    /// <summary>
    /// Read-only view over a device description JObject. Values are parsed on demand, so edits to
    /// the underlying JObject show up on the next property read.
    /// </summary>
    public class CameraDescription
    {
        /// <summary>
        /// Derived from ApiType by CameraType rather than read from the JSON directly.
        /// </summary>
        public enum DeviceType
        {
            None,
            Usb,
            Ip,
            Rtsp
        }

        /// <summary>
        /// Parsed from the "api_version" string by name, so the JSON text must match a member name
        /// exactly.
        /// </summary>
        public enum ApiType
        {
            None,
            ObsoleteApi,
            Api2,
            Api3,
            Rtsp
        };

        public enum RecordMode
        {
            None,
            Manual,
            Auto
        }

        public delegate void DlgOnCameraUpdated(CameraDescription cameraDesc);

        /// <summary>
        /// Максимальное различие в timestamp между временем получения Аверт.Описания и Аверт.Мониторинга, при котором ПАК считается готовым к работе
        /// </summary>
        public static TimeSpan MaxAvertizerToMonitoringTimestampDiff = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Source for every instance property; set once in the constructor and never replaced.
        /// </summary>
        private readonly JObject _jsonDescription;
        /// <summary>
        /// Queried by Credentials with Fqdn as the key each time credentials are read.
        /// </summary>
        private readonly ICredentialsStorage _credentialsStorage;
        /// <summary>
        /// Checked once at type initialization against the process working directory; when the file
        /// exists, IsOffline always returns false.
        /// </summary>
        private static readonly bool DebugIsPaksAlwaysOnline = System.IO.File.Exists(".paks_always_online");
        /// <summary>
        /// Read once from configuration at type initialization, with 60 seconds as the default;
        /// later configuration changes are not picked up.
        /// </summary>
        private static readonly int OfflineTimeoutSeconds = ConfigCorewrap._CfgGetInt("PakIsOfflineTimeoutSec", 60);

        /// <summary>
        /// Non-null only for Ip devices, meaning api_version ObsoleteApi or Api2; the URL methods
        /// test it first and prefer it over every other route.
        /// </summary>
        public Api2Client Api2Client { get; }

        /// <summary>
        /// Both fields must be assigned before the api-type check, because CameraApiType,
        /// CameraType, IpAddress and Credentials all read them.
        /// </summary>
        public CameraDescription(JObject jsonDescription, ICredentialsStorage credentialsStorage)
        {
            _credentialsStorage = credentialsStorage ??
                                  throw new BaseException(
                                      "Unable to instantiate camera description class with NULL credentials storage");
            _jsonDescription = jsonDescription ??
                               throw new BaseException(
                                   "Unable to instantiate camera description class with NULL json descriptor");
            // A missing or unparsable "api_version" rejects the description outright, so every
            // constructed instance has a non-None api type.
            if (CameraApiType == ApiType.None)
            {
                throw new BaseException(
                    $"Unable to instantiate camera description class without api type selected");
            }
            // The client is built from "ipaddress" and stored credentials on port 8080; a missing
            // "ipaddress" key makes the constructor throw here.
            if (CameraType == DeviceType.Ip)
            {
                Api2Client = Api2Client.Instantiate(new Uri($"http://{IpAddress}:8080/api/v2"), Credentials.UserName, Credentials.Password);
            }
        }

        /// <summary>
        /// The JObject indexer returns null for a missing key, so reading this without "fqdn"
        /// throws; GetName and GetExportUrlForStreamId rely on it.
        /// </summary>
        public string Fqdn
        {
            get { return _jsonDescription["fqdn"].ToString(); }
        }

        public string IpAddress
        {
            get { return _jsonDescription["ipaddress"].ToString(); }
        }

        public NetworkCredential Credentials
        {
            get { return _credentialsStorage.GetCredentialsFor(Fqdn); }
        }

        /// <summary>
        /// The cast throws when "cameras" holds a non-object value; LivePort, ArchivePort and the
        /// camera status members all go through this.
        /// </summary>
        public JObject CameraDescriptions
        {
            get { return (JObject)_jsonDescription["cameras"]; }
        }

        public string LivePort
        {
            get { return CameraDescriptions["live_port"].ToString(); }
        }

        public string ArchivePort
        {
            get { return CameraDescriptions["archive_port"].ToString(); }
        }

        /// <summary>
        /// ДВС, описание записки
        /// </summary>
        public JObject GrabberDescription
        {
            // A missing "grabber" yields a fresh empty JObject each time, so the grabber-based
            // getters below see absent keys instead of null.
            get { return (JObject) _jsonDescription["grabber"] ?? new JObject(); }
        }

        /// <summary>
        /// ДВС, номер объекта
        /// </summary>
        public string ObjectId
        {
            get
            {
                // An absent key and a JSON null both end up as an empty string; present values are
                // trimmed.
                if (!GrabberDescription.ContainsKey("object_id"))
                {
                    return "";
                }

                return GrabberDescription["object_id"]?.ToString().Trim() ?? "";
            }
        }

        /// <summary>
        /// ДВС, номер трассы
        /// </summary>
        public string RegionId
        {
            get
            {
                if (!GrabberDescription.ContainsKey("region_id"))
                {
                    return "";
                }

                return GrabberDescription["region_id"]?.ToString().Trim() ?? "";
            }
        }
        
        /// <summary>
        /// ДВС, слот
        /// </summary>
        public string Slot
        {
            get
            {
                if (!GrabberDescription.ContainsKey("slot"))
                {
                    return "";
                }

                return GrabberDescription["slot"]?.ToString().Trim() ?? "";
            }
        }

        /// <summary>
        /// ДВС, угол обзора камеры (серия видеонаблюдения)
        /// </summary>
        public string CameraView
        {
            get
            {
                if (!GrabberDescription.ContainsKey("camera_view"))
                {
                    return "";
                }

                return GrabberDescription["camera_view"]?.ToString().Trim() ?? "";
            }
        }

        /// <summary>
        /// ДВС, номер аудитории
        /// </summary>
        public string RoomNumber
        {
            get
            {
                if (!GrabberDescription.ContainsKey("room_number"))
                {
                    return "";
                }

                return GrabberDescription["room_number"]?.ToString().Trim() ?? "";
            }
        }

        /// <summary>
        /// ДВС, наименование места
        /// </summary>
        public string ExtName
        {
            get
            {
                if (!GrabberDescription.ContainsKey("place"))
                {
                    return "";
                }

                return GrabberDescription["place"]?.ToString().Trim() ?? "";
            }
        }

        /// <summary>
        /// ДВС, процент свободного места на диске
        /// </summary>
        public double DiskFreeSpacePercent
        {
            get
            {
                // A comma is swapped for a dot before invariant parsing, so "12,5" reads as 12.5;
                // a missing key yields 0.
                return double.Parse((GrabberDescription["percent_free"]?.ToString() ?? "0").Replace(',', '.'), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// ДВС, смещение временной зоны относительно UTC
        /// </summary>
        public TimeSpan OffsetFromUtc
        {
            get
            {
                // Three hours (10800 s) are added to the "msk_offset" seconds, so "3600" gives
                // 14400 s, which is four hours, and a missing key gives three hours.
                var mskOffset = double.Parse(GrabberDescription["msk_offset"]?.ToString() ?? "0", CultureInfo.InvariantCulture) + (3 * 60 * 60);
                return TimeSpan.FromSeconds(mskOffset);
            }
        }

        public DateTime OldestTimestamp
        {
            get
            {
                var unixTime = double.Parse(GrabberDescription["oldest_stored_minute"]?.ToString() ?? "0", CultureInfo.InvariantCulture);
                // The Unix seconds in "oldest_stored_minute" are converted and then shifted by
                // OffsetFromUtc; a missing key converts 0.
                return Timestamps.UnixTimeToDateTime(unixTime) + OffsetFromUtc;
            }
        }

        /// <summary>
        /// ДВС, время последнего обновления описания ($json_file_last_update_timestamp)
        /// </summary>
        public DateTime LastModifyed
        {
            get
            {
                // An absent key yields DateTime.MinValue, which makes IsOffline report offline.
                if (!_jsonDescription.ContainsKey("json_last_update_timestamp"))
                {
                    return DateTime.MinValue;
                }

                return StringTimestampToDateTime(_jsonDescription["json_last_update_timestamp"].ToString());
            }
        }

        /// <summary>
        /// ДВС, время создания описания, переданного в обрабоку монитотрингу ($desc_file_creation_timestamp)
        /// </summary>
        public DateTime LastMonitored
        {
            get
            {
                if (!_jsonDescription.ContainsKey("last_monitoring_timestamp"))
                {
                    return DateTime.MinValue;
                }

                return StringTimestampToDateTime(_jsonDescription["last_monitoring_timestamp"].ToString());
            }
        }

        /// <summary>
        /// Признак успешной проверки учетных данных для RTSP-Камер
        /// </summary>
        public bool IsRtspAuthSuccess
        {
            get
            {
                // A JSON boolean true prints as "True", so lower-casing lets both a boolean and
                // the string "true" pass.
                return _jsonDescription.ContainsKey("is_rtsp_auth_success") &&
                       _jsonDescription["is_rtsp_auth_success"].ToString().ToLower() == "true";
            }
        }

        /// <summary>
        /// Является ли ПАК ПАКом ОЗОП (если нет, то является классическим ПАКом СПИФ)
        /// </summary>
        public bool IsPpeObject
        {
            get
            {
                var ppeObjects = new[]
                {
                    "3113",
                    "7100",
                    "7110",
                    "7120",
                    "7130",
                    "7200",
                    "7300",
                    "7400",
                    "7500",
                    "7600",
                    "7700",
                    "7800",
                    "7900"
                };
                return !ppeObjects.Contains(ObjectId);
            }
        }
        
        /// <summary>
        /// Enum.TryParse also accepts numeric strings, so "2" maps to Api2, and a number outside
        /// the declared members yields an undeclared value.
        /// </summary>
        public ApiType CameraApiType
        {
            get
            {
                var str = _jsonDescription["api_version"]?.ToString();
                return str != null && Enum.TryParse(str, out ApiType apiType)
                    ? apiType
                    : ApiType.None;
            }
        }

        public DeviceType CameraType
        {
            get
            {
                // Api3, and any other value besides ObsoleteApi, Api2 and Rtsp, falls through to
                // Usb.
                if (CameraApiType == ApiType.ObsoleteApi || CameraApiType == ApiType.Api2)
                {
                    return DeviceType.Ip;
                }
                if (CameraApiType == ApiType.Rtsp)
                {
                    return DeviceType.Rtsp;
                }

                return DeviceType.Usb;
            }
        }
        #region NameFormatting

        /// <summary>
        /// Emits local time as day/month/year hour:minute:second with zero padding, which is the
        /// layout StringTimestampToDateTime reads back, to whole seconds.
        /// </summary>
        public static string GetCurrentTimestampString()
        {
            var now = DateTime.Now;
            return $"{now.Day:D2}/{now.Month:D2}/{now.Year:D4} {now.Hour:D2}:{now.Minute:D2}:{now.Second:D2}";
        }

        public static DateTime StringTimestampToDateTime(string timestamp)
        {
            // Needs exactly one space separating the date and time parts; too few parts throw an
            // index error, and non-numeric parts throw a format error.
            var split = timestamp.Split(' ');
            var split0 = split[0].Split('/');
            var split1 = split[1].Split(':');
            return new DateTime(int.Parse(split0[2]), int.Parse(split0[1]), int.Parse(split0[0]), int.Parse(split1[0]), int.Parse(split1[1]), int.Parse(split1[2]));
        }

        /// <summary>
        /// Получить сырое, необработанное имя аудитории с приведением к маске (при необходимости)
        /// </summary>
        /// <param name="straightNumber">Без приведения к маске</param>
        /// <returns>Имя без файлофрматирования</returns>
        public string GetName(bool straightNumber = false)
        {
            // Builds the room label first, then for non-RTSP devices feeds it into the
            // "CameraNameTemplate" setting; any exception gives an empty string.
            try
            {
                var jsonObject = GrabberDescription;
                var roomName = "";
                if (jsonObject.ContainsKey("room_number"))
                {
                    roomName = jsonObject["room_number"].ToString();
                }

                // RTSP devices ignore "room_number" and try "place_renamed", then "place", then
                // the IP address, and are never padded.
                if (CameraType == DeviceType.Rtsp)
                {
                    roomName = "";
                    if (jsonObject.ContainsKey("place_renamed"))
                    {
                        roomName = jsonObject["place_renamed"].ToString();
                    }
                    if (string.IsNullOrEmpty(roomName) && jsonObject.ContainsKey("place"))
                    {
                        roomName = jsonObject["place"].ToString();
                    }
                    if ( string.IsNullOrEmpty(roomName) )
                    {
                        roomName = IpAddress;
                    }
                    straightNumber = true;
                }

                roomName = roomName.Trim();

                if (!straightNumber)
                {
                    // A number is left-padded to 10 characters, so "12" becomes "0000000012", and
                    // then prefixed with the translated room label.
                    roomName = roomName == "" ? "н/н" : roomName.PadLeft(10, '0');
                    roomName = LanguageCorewrap.TR("Аудитория № ") + roomName;
                }
                else if (roomName == "")
                {
                    // Only reachable for non-RTSP devices called with straightNumber, because the
                    // RTSP branch always sets a non-empty name.
                    roomName = "н/н, IP: " + IpAddress;
                }

                // RTSP names skip the template, so Fqdn and the grabber ids never affect them.
                if (CameraType == DeviceType.Rtsp)
                {
                    return roomName;
                }

                var template = ConfigCorewrap._CfgGet("CameraNameTemplate", "{formattedName}");
                // If the template asks for an id whose grabber value is empty, the whole name
                // falls back to Fqdn, not a partly filled template.
                if (template.Contains("{objectId}") && string.IsNullOrEmpty(ObjectId) ||
                    template.Contains("{regionId}") && string.IsNullOrEmpty(RegionId) ||
                    template.Contains("{slotId}") && string.IsNullOrEmpty(Slot))
                {
                    return Fqdn;
                }
                // The ids are reduced to digits before substitution, so " R-07 " inserts "07";
                // placeholders absent from the template are left alone.
                return template
                    .Replace("{formattedName}", roomName)
                    .Replace("{objectId}", FilterDigits(ObjectId))
                    .Replace("{regionId}", FilterDigits(RegionId))
                    .Replace("{slotId}", FilterDigits(Slot));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps only the ASCII characters '0' to '9' in their original order; empty input gives an
        /// empty string.
        /// </summary>
        private static string FilterDigits(string input)
        {
            var digitsBuilder = new StringBuilder();
            foreach (var ch in input)
            {
                if (ch < '0' || ch > '9')
                {
                    continue;
                }

                digitsBuilder.Append(ch);
            }

            return digitsBuilder.ToString();
        }

        /// <summary>
        /// Получение имени аудитории отформатированного во всех смыслах этого слова: с нулями вначале цифр и в виде имени для файла
        /// </summary>
        /// <param name="straightNumber">Без приведения к маске</param>
        /// <returns>Имя, отформатированное во всех смыслах этого слова: с нулями вначале цифр и в виде имени для файла</returns>
        public string GetFormattedName(bool straightNumber = false)
        {
            var formatedString = GetName(straightNumber);
            // Detected before the replacement below, because that replacement removes an all-zero
            // trailing number completely.
            var zeroShouldBeAdd = Regex.Match(formatedString, @"\s0+$").Success;
            // Each whitespace character plus any zeros right after it becomes one space, so
            // "Аудитория № 0000000012" becomes "Аудитория № 12", and a trailing "0000000000" is
            // restored as "0".
            return Regex.Replace(formatedString, @"\s0*", " ") + (zeroShouldBeAdd ? "0" : "");
        }


        /// <summary>
        /// Получение наименования "Внешний-вид" отформатированного во всех смыслах этого слова: с нулями вначале цифр и в виде имени для файла
        /// </summary>
        /// <returns>Имя, отформатированное во всех смыслах этого слова: с нулями вначале цифр и в виде имени для файла</returns>
        public string GetExtFormattedName()
        {
            // Same zero-stripping as GetFormattedName, but applied to the trimmed "place" value
            // with no padding or template.
            var formatedString = ExtName;
            var zeroShouldBeAdd = Regex.Match(formatedString, @"\s0+$").Success;
            return Regex.Replace(formatedString, @"\s0*", " ") + (zeroShouldBeAdd ? "0" : "");
        }

        /// <summary>
        /// Получение ссылки на живой поток по ID
        /// </summary>
        /// <param name="streamId">ID потока (fhd | hd | sd)</param>
        /// <returns>Ссылка на живой поток</returns>
        public string GetLiveUrlForStreamId(string streamId)
        {
            try
            {
                // Ip devices always take this route, because the constructor creates the client
                // for exactly those api types.
                if (Api2Client != null)
                {
                    return Api2Client.GetSpifStreamUriText(null, streamId, true);
                }

                if (CameraType == DeviceType.Rtsp)
                {
                    var streamArray = (JObject)_jsonDescription["cameras_rtsp"];
                    var result = streamArray["stream_uri"].ToString();
                    // A stored URI that is not an absolute well-formed URI is reported as empty
                    // instead of being returned.
                    return Uri.IsWellFormedUriString(result, UriKind.Absolute) ? result : "";
                }
                else
                {
                    // Used for Usb-type devices; {ipAddress}, {port} and {streamId} are replaced,
                    // and any failure, including a missing template, ends in the catch.
                    var template = ConfigCorewrap._CfgGet("LiveStreamUrlTemplate", null);
                    return template.Replace("{ipAddress}", IpAddress).Replace("{port}", LivePort)
                        .Replace("{streamId}", streamId);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Получение ссылки на потока с начала записи
        /// </summary>
        /// <param name="streamId">ID потока (fhd | hd | sd)</param>
        /// <returns>Ссылка на поток с начала записи</returns>
        public string GetRawArchiveUrlForStreamId(string streamId)
        {
            try
            {
                if (Api2Client != null)
                {
                    // The client receives the literal "{from}" as the start-time argument.
                    return Api2Client.GetSpifStreamUriText("{from}", streamId, true);
                }

                if (CameraType == DeviceType.Rtsp)
                {
                    return "rtsp://dummy/";
                }
                else
                {
                    var template = ConfigCorewrap._CfgGet("ArchiveStreamUrlTemplate", null);
                    return template.Replace("{ipAddress}", IpAddress).Replace("{port}", ArchivePort)
                        .Replace("{streamId}", streamId);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Получение ссылки на потока с начала записи с заданного времени
        /// </summary>
        /// <param name="streamId">ID потока (fhd | hd | sd)</param>
        /// <param name="startTimestamp">timestamp, с которого начинается поток</param>
        /// <param name="endTimestamp">timestamp, на котором заканчивается поток</param>
        /// <returns>Ссылка на поток с начала записи с заданного времени</returns>
        public string GetArchiveUrlForStreamId(string streamId, DateTime startTimestamp, DateTime? endTimestamp = null)
        {
            try
            {
                var startUnix = Timestamps.DateTimeToUnixTime(startTimestamp);
                // -1 marks an open end; with no end given, "{endTimestamp}" becomes "-1".
                var endUnix = -1.0;
                if (endTimestamp != null)
                {
                    endUnix = Timestamps.DateTimeToUnixTime((DateTime)endTimestamp);
                }

                // An empty raw URL after a failure stays empty, because Replace on "" returns "".
                return GetRawArchiveUrlForStreamId(streamId)
                    .Replace("{startTimestamp}", startUnix.ToString(CultureInfo.InvariantCulture))
                    .Replace("{endTimestamp}", endUnix.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Получение ссылки на потока с начала записи с заданного времени
        /// </summary>
        /// <param name="streamId">ID потока (fhd | hd | sd)</param>
        /// <param name="startTimestamp">timestamp, с которого начинается выгрузка</param>
        /// <param name="endTimestamp">timestamp, на котором заканчивается выгрузка</param>
        /// <returns>Ссылка на поток с начала записи с заданного времени</returns>
        public string GetExportUrlForStreamId(string streamId, DateTime startTimestamp, DateTime? endTimestamp = null)
        {
            try
            {
                // RTSP devices have no export route and always get an empty string.
                if (CameraType == DeviceType.Rtsp)
                {
                    return "";
                }

                var startUnix = Timestamps.DateTimeToUnixTime(startTimestamp);
                var endUnix = -1.0;
                if (endTimestamp != null)
                {
                    endUnix = Timestamps.DateTimeToUnixTime((DateTime)endTimestamp);
                }

                if (CameraType == DeviceType.Ip)
                {
                    // For Ip devices a pipe-separated key is returned instead of a URL; the casts
                    // to int drop fractional seconds, and an open end shows as -1.
                    var st = string.Format("{0}|{1}|{2}|{3}", Fqdn, streamId, (int)startUnix, (int)endUnix);
                    return st;
                }
                else
                {
                    // Usb devices fill {from} and {to} with invariant-culture Unix times, with -1
                    // for {to} when no end is given.
                    var template = ConfigCorewrap._CfgGet("ExportStreamUrlTemplate", null);
                    return template
                        .Replace("{ipAddress}", IpAddress)
                        .Replace("{port}", ArchivePort)
                        .Replace("{streamId}", streamId)
                        .Replace("{from}", startUnix.ToString(CultureInfo.InvariantCulture))
                        .Replace("{to}", endUnix.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        #endregion

        #region Offline Status and Errors

        public bool IsMonitoringAccessible
        {
            // True when the two timestamps are less than 30 s apart in either direction; when both
            // keys are missing, both are MinValue, the gap is zero, and the result is true.
            get { return Math.Abs((LastModifyed - LastMonitored).TotalMilliseconds) < MaxAvertizerToMonitoringTimestampDiff.TotalMilliseconds; }
        }

        public bool IsOffline
        {
            get
            {
                if (DebugIsPaksAlwaysOnline)
                {
                    return false;
                }

                try
                {
                    // Compares local now with the parsed "json_last_update_timestamp"; a missing
                    // key gives MinValue, which always exceeds the timeout.
                    if (DateTime.Now - LastModifyed > TimeSpan.FromSeconds(OfflineTimeoutSeconds))
                    {
                        return true;
                    }
                }
                catch
                {
                    // A malformed timestamp string counts as offline instead of propagating the
                    // parse error.
                    return true;
                }
                return false;
            }
        }

        public RecordMode IsRecorded
        {
            get
            {
                try
                {
                    var graber = GrabberDescription;
                    if (graber == null)
                    {
                        return RecordMode.None;
                    }

                    // Recording counts only when "keep_local_copy" is true, as a boolean or as the
                    // string "true".
                    if (!graber.ContainsKey("keep_local_copy") ||
                        graber["keep_local_copy"].ToString().ToLower() != "true")
                    {
                        return RecordMode.None;
                    }

                    // Only an explicit false for "recording_requested" means Auto; a missing key
                    // or any other value leaves Manual.
                    if (graber.ContainsKey("recording_requested") &&
                        graber["recording_requested"].ToString().ToLower() == "false")
                    {
                        return RecordMode.Auto;
                    }

                    return RecordMode.Manual;
                }
                catch (Exception ex)
                {
                    // Failures such as a non-object "grabber" are logged at debug level and
                    // reported as not recorded.
                    LoggerLib.LoggerCorewrap._LogDebug("Error in IsRecorded: {0}", ex.Message);
                    return RecordMode.None;
                }
            }
        }

        public bool IsBroadcasted
        {
            get
            {
                try
                {
                    // JObject implements IDictionary<string, JToken>, so this keeps object entries
                    // and silently skips any other array items.
                    var cameras = ((JArray)CameraDescriptions["info"]).OfType<IDictionary<string, JToken>>();
                    // One camera whose "is_broadcasting" is true is enough; a missing "cameras" or
                    // "info" throws and ends as false.
                    if (cameras.Any(camInfo => camInfo.TryGetValue("is_broadcasting", out var camIsBroadcasting) &&
                                               camIsBroadcasting.ToString().ToLower() == "true"))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return false;
            }
        }
        public string[] InfoMessages
        {
            get
            {
                try
                {
                    // Reads "grabber_messages"."info" as an array of strings; a missing level or a
                    // wrong JSON type ends in the catch as an empty array.
                    return ((JArray)((JObject)_jsonDescription["grabber_messages"])["info"])
                        .Select(jsonMessage => jsonMessage.ToString()).ToArray();
                }
                catch (Exception)
                {
                    return Array.Empty<string>();
                }
            }
        }
        
        public string[] CameraErrors
        {
            get
            {
                // Ip devices never report per-camera plug errors.
                if (CameraType == DeviceType.Ip)
                {
                    return Array.Empty<string>();
                }
                var result = new List<string>();
                try
                {
                    var cameras = (JArray)CameraDescriptions["info"];
                    // Advances only when an entry lacks a usable non-zero "view_id", so entries
                    // with view_id 5, none and 0 get ids 5, 1 and 2.
                    var idCounter = 1;
                    foreach (var camInfo in cameras.OfType<JObject>())
                    {
                        try
                        {
                            var id = camInfo.TryGetValue("view_id", out var camIdAsJStr) &&
                                     int.TryParse(camIdAsJStr.ToString(), out var apiId) && apiId != 0
                                ? apiId
                                : idCounter++;
                            // A camera counts as connected only when "plugged" is true; a missing
                            // flag is reported as disconnected.
                            if (!camInfo.ContainsKey("plugged") ||
                                camInfo["plugged"].ToString().ToLower() != "true")
                            {
                                result.Add($"Камера {id} отключена");
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Exceptions inside one entry are swallowed by the inner catch, so one
                    // malformed entry does not drop the messages of the others.
                    return result.ToArray();
                }
                catch (Exception)
                {
                    return Array.Empty<string>();
                }
            }
        }

        public string[] ErrorMessages
        {
            get
            {
                var result = new List<string>();
                // The offline flag is added before the try block, so a later parse failure keeps it
                // and whatever was collected before the failure.
                if (IsOffline)
                {
                    result.Add("ПАК выключен");
                }

                // Messages come in a fixed order: offline flag, "error_message", grabber errors,
                // then camera errors.
                try
                {
                    if (_jsonDescription.ContainsKey("error_message"))
                    {
                        var errorMessage = _jsonDescription["error_message"].ToString();
                        if (errorMessage.Length > 0)
                        {
                            // Capitalizes only the first character using the current culture, so
                            // "нет сигнала" becomes "Нет сигнала".
                            errorMessage = errorMessage.First().ToString().ToUpper() + errorMessage.Substring(1);
                            result.Add(errorMessage);
                        }
                    }

                    if (_jsonDescription.ContainsKey("grabber_messages"))
                    {
                        // The cast throws when "grabber_messages" is not a JSON object, which ends
                        // in the catch below with what was collected so far.
                        var messageItems = (IDictionary<string, JToken>)_jsonDescription["grabber_messages"];
                        if (messageItems.ContainsKey("error"))
                        {
                            var rawErrorsMessages = (JArray) messageItems["error"];
                            result.AddRange(rawErrorsMessages.Select(jsonMessage=>jsonMessage.ToString()));
                        }
                    }

                    // CameraErrors handles its own failures, so this step cannot lose the earlier
                    // messages.
                    result.AddRange(CameraErrors);
                    return result.ToArray();
                }
                catch (Exception)
                {
                    return result.ToArray();
                }
            }
        }

        public bool IsAuthFailed
        {
            get
            {
                // Recomputes the whole ErrorMessages list, including the offline check, and
                // matches the phrase as a substring of any message.
                return ErrorMessages?.Any(item => item?.Contains("Ошибка авторизации") ?? false) ?? false;
            }
        }
        #endregion Offline Status and Errors
    }
}
