/*
 * Backs the add/edit violation dialog. The constructor formats the timestamp, fills the placement
 * text for the stream's camera and builds the list of selectable violation reasons. Save writes
 * the violation as a JSON file into a storage folder taken from configuration. Whether saving is
 * allowed is recomputed whenever the description or the selected reason changes. A non-empty
 * update file name puts the dialog in edit mode, in which Save overwrites that file instead of
 * creating a new one.
 */
using DordaVio.StreamsWrapper;
using ConfigLib;
using melrilor20xx.Prism;
using melrilor20xx.Violations.Model;
using melrilor20xx.Violations.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace melrilor20xx.Violations
{
    public class AddViolationViewModel : BindableBase
    {
        /// <summary>
        /// The stream id is resolved to a camera FQDN and description through StreamsWrapper twice:
        /// in SetPlacement for the display text and again in Save for the JSON fields.
        /// </summary>
        private readonly string _streamId;
        private readonly string _updateFileName;
        /// <summary>
        /// Kept in its original form because Save converts it to local time for "start_at" and uses
        /// it to pick the UTC offset, while the Timestamp property only holds display text.
        /// </summary>
        private readonly DateTime _timestamp;

        private ViolationViewModel _selectedViolation;

        private string _audienceNumber;
        private string _audienceName;
        private string _ipAddress;
        private string _violationDescription;
        private bool _canSave;

        public AddViolationViewModel(DateTime timeStamp, string streamId, string updateFileName = null, string violationDescription = null, string selectedViolationKey = null)
        {
            _timestamp = timeStamp;
            // Only the first two space-separated words of the long date are kept, and the long
            // time is appended. For a long date made of the words "A B C D", the result is "A B"
            // followed by the time.
            var ts = timeStamp.ToLocalTime().ToLongDateString().Split(' ');
            Timestamp = ts[0] + " " + ts[1] + " " + timeStamp.ToLocalTime().ToLongTimeString();
            _updateFileName = updateFileName;
            _streamId = streamId;
            // Null becomes an empty string because UpdateCanSave calls Trim on the description.
            // This assignment already runs UpdateCanSave, and with no reason selected yet it sets
            // CanSave to false.
            ViolationDescription = violationDescription ?? "";
            Title = string.IsNullOrEmpty(_updateFileName)
                        ? "Добавить новое нарушение - Клиент ЕГЭ 2025"
                        : "Редактировать нарушение - Клиент ЕГЭ 2025";

            SetPlacement(streamId);
            SaveCommand = new RelayCommand(Save);

            // One entry is made for each key/value pair of ViolationData.ReasonDecode, in that
            // sequence's order.
            Violations = new ObservableCollection<ViolationViewModel>(
                ViolationData.ReasonDecode.Select(kv => new ViolationViewModel(kv.Key, kv.Value)));

            // When no entry has the given key, SelectedViolation becomes null and CanSave stays
            // false.
            if (selectedViolationKey != null)
                SelectedViolation = Violations.SingleOrDefault(x => x.Key == selectedViolationKey);
        }

        public ICommand SaveCommand { get; }
        public ObservableCollection<ViolationViewModel> Violations { get; }

        public string Timestamp { get; }
        public string Title { get; }
        public string AudienceNumber { get => _audienceNumber; private set => SetProperty(ref _audienceNumber, value); }
        public string AudienceName { get => _audienceName; private set => SetProperty(ref _audienceName, value); }
        public string IpAddress { get => _ipAddress; private set => SetProperty(ref _ipAddress, value); }
        public string ViolationDescription { get => _violationDescription; set => SetProperty(ref _violationDescription, value, UpdateCanSave); }
        public ViolationViewModel SelectedViolation { get => _selectedViolation; set => SetProperty(ref _selectedViolation, value, UpdateCanSave); }
        public bool CanSave { get => _canSave; set => SetProperty(ref _canSave, value); }

        private void Save()
        {
            // The storage folder path is read from configuration and run through FormatRootPath.
            // It is created when missing, so the file write below does not fail on a missing
            // folder.
            var violationStorageName = VideoDownload.ExportsTaskbase.FormatRootPath(
                ConfigCorewrap._CfgGet("/melrilor2025/AddViolation/ViolationsStorageFolder"));

            if (!Directory.Exists(violationStorageName))
                Directory.CreateDirectory(violationStorageName);

            string fileNameCore = ExportViolationService.FileNameFromDateTime(DateTime.Now);

            var fqdnCamera = StreamsWrapper.Instance().GetFqdnByStreamId(_streamId);
            var cd = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(fqdnCamera);

            string tmpName = fileNameCore + "_" + fqdnCamera;

            // The counter starts at 1 and moves past existing files. If "<core>_<fqdn>_1" and "_2"
            // already exist, the new file ends in "_3".
            int i = 1;
            while (File.Exists(violationStorageName + "/" + tmpName + "_" + i)) i++;
            string fileName = violationStorageName + "/" + tmpName + "_" + i;

            var ppeCode = cd.ObjectId;
            // The object id gets a prefix chosen by the camera description's IsPpeObject flag, and
            // the result goes into "channel_name".
            var ppeCodePrefix = cd.IsPpeObject ? "ППЭ №" : "РЦОИ №";
            var ppeCodeName = ppeCodePrefix + ppeCode;
            var regionCode = cd.RegionId;
            // Region names come from configuration keys of the form "reg" plus the region id. A
            // missing key gives "Неизвестный регион".
            var regionName = ConfigCorewrap._CfgGet("/melrilor2025/AddViolation/RegionCodes/reg" + regionCode, "Неизвестный регион");

            // SelectedViolation must be non-null here; the dialog's Save button is expected to be
            // available only while CanSave is true, and CanSave is true only with a selection.
            var incestType = SelectedViolation.Key ?? "other";

            // "utc_offset" is the local offset in minutes at the violation's own time, so a zone
            // three hours ahead of UTC gives 180. "channel_name" joins the region name, the
            // prefixed object code and AudienceNumber with ", ".
            var violationMessage = new JObject
            {
                { "id", -1},            // we don`t know 'id' yet, use -1 instead
                { "note", ViolationDescription },
                { "start_at", _timestamp.ToLocalTime() },
                { "created_at",  DateTime.Now },
                { "user_name",  "local_violation" },
                { "channel_name", regionName + ", " + ppeCodeName + ", " + AudienceNumber },
                { "channel_id", _streamId },
                { "utc_offset", TimeZoneInfo.Local.GetUtcOffset(_timestamp).TotalMinutes },
                { "incident_type", incestType },
                { "moderation_state", "new" },
                { "moderator", "" },
                { "incident_seat_number", null },
                { "incident_seat_row", null },
                { "ppe_resolver", "" },
                { "oiv_resolver", "" },
                { "ppe_resolve_note", "" },
                { "oiv_resolve_note", "" },
                { "ppe_resolved_at", null },
                { "oiv_resolved_at", null },
                { "resolve_state", "not_resolved" },
                { "point_code", ppeCode },
                { "audithorium_code", AudienceName },
                { "region_id", regionCode },
                { "region_name", regionName }
            };

            // In edit mode the unique name computed above is discarded and the given file is
            // overwritten in place.
            if (!string.IsNullOrEmpty(_updateFileName))
                fileName = _updateFileName;
            File.WriteAllText(fileName, violationMessage.ToString());
        }

        /// <summary>
        /// A selected reason is enough for any key except "other", which also needs a description
        /// with non-whitespace text. Key "other" with description "   " gives false; any other key
        /// with an empty description gives true.
        /// </summary>
        private void UpdateCanSave()
        {
            if (SelectedViolation != null)
                CanSave = SelectedViolation.Key != "other" || ViolationDescription.Trim().Length != 0;
            else
                CanSave = false;
        }

        /// <summary>
        /// Fills AudienceNumber, AudienceName and IpAddress from the camera description. Any
        /// failure is shown in a message box with its stack trace, and the three properties keep
        /// their previous values.
        /// </summary>
        private void SetPlacement(string streamId)
        {
            try
            {
                StreamsWrapper wr = StreamsWrapper.Instance();

                string fqdn = wr.GetFqdnByStreamId(streamId);
                CameraDescription cd = wr.GetCameraDescriptionByFqdn(fqdn);

                var deviceName = cd.GetFormattedName();
                var deviceExtName = cd.GetExtFormattedName();

                string[] streamsIndexes = wr.EnumerateStreams(fqdn);
                // The stream's position among the device's streams gives a 1-based camera number:
                // index 0 shows "камера 1". A stream id that is not in the list gives -1 and shows
                // "камера 0".
                int camIndex = Array.IndexOf(streamsIndexes, streamId);

                // RTSP devices get no camera number.
                AudienceNumber = cd.CameraType != CameraDescription.DeviceType.Rtsp
                    ? deviceName + ", камера " + (camIndex + 1)
                    : deviceName + ", IP камера";
                AudienceName = deviceExtName;
                IpAddress = cd.IpAddress;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + ex.StackTrace);
            }
        }
    }
}
