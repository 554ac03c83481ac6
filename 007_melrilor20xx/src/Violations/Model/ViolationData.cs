/*
 * Turns one imported JSON incident record into a flat set of display-ready fields, so a view can
 * show it without touching the JSON. Parsing runs once, from the constructor, and fills every
 * field in a fixed order. Raw codes are kept next to their display text: Reason with ReasonText,
 * ObjectText with ObjectId, and the resolve state and resolution as enums. The static tables map
 * incident and resolution codes to Russian labels; Parse and DecodeReason both read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace melrilor20xx.Violations.Model
{
    /// <summary>
    /// Fields are public and mutable; the view reads them straight after construction, so nothing
    /// here raises change notifications.
    /// </summary>
    public class ViolationData
    {
        /// <summary>
        /// Stays -1 when the record has no "id"; the view treats any negative Id as a locally
        /// created record.
        /// </summary>
        public int Id;
        public string StreamId;
        public string SourceFileName;

        public string PlaceName;

        public DateTime Timestamp;
        public string TimestampText;

        public string Reason;
        public string ReasonText;

        public string RegionId;
        public string RegionName;
        /// <summary>
        /// Holds only the digits of ObjectText, built in Parse.
        /// </summary>
        public string ObjectId;
        public string ObjectText;

        public bool IsOvz = false;

        public string ViolationText;

        /// <summary>
        /// The initializer is always replaced, because Parse sets ResolveState from the required
        /// "resolve_state" key.
        /// </summary>
        public ViolationResolveState ResolveState = ViolationResolveState.New;
        public ViolationResolution Resolution;
        public DateTime? PpeResolvedAt;
        public DateTime? OivResolvedAt;

        public string PpeResolver;
        public string OivResolver;

        public string PpeResolverNote;
        public string OivResolverNote;

        public const string DefaultReasonDecode = "Неизвестно";

        /// <summary>
        /// Maps raw incident_type codes to display labels; codes missing here fall back in
        /// DecodeReason and in Parse.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ReasonDecode =
            new Dictionary<string, string>
            {
                ["telephone"] = "Средство связи",
                ["cheatsheet"] = "Шпаргалка",
                ["talk"] = "Разговоры",
                ["extraneous"] = "Посторонние",
                ["prompt"] = "Подсказки",
                ["camera"] = "Камера",
                ["other"] = "Прочие",
                ["storing"] = "Хранение",
                ["processing"] = "Обработка",
                ["theft"] = "Вынос КИМ",
                ["organizer"] = "Организатор"
            };

        /// <summary>
        /// Copies ReasonDecode and adds the "ft_"-prefixed codes. Static initializers run in
        /// textual order, so ReasonDecode must stay declared above this field, or the copy
        /// constructor would receive null.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ReasonDecodeWithTesting =
            new Dictionary<string, string>((IDictionary<string, string>)ReasonDecode)
            {
                ["ft_invalid_view"] = "Неверный ракурс",
                ["ft_invalid_map_position"] = "Неверное расположение на карте",
                ["ft_invalid_exam_point_number"] = "Неверный номер ППЭ/РЦОИ",
                ["ft_invalid_auditorium_code"] = "Неверный код аудитории в ППЭ/РЦОИ",
                ["ft_no_sound"] = "Нет звука",
                ["ft_no_video"] = "Нет видео",
                ["ft_no_remarks"] = "Замечаний нет",
                ["ft_invalid_exam_point_code"] = "Неверный код ППЭ/РЦОИ",
                ["ft_other"] = "Прочее (ФТ)"
            };

        public static IReadOnlyDictionary<ViolationResolution, string> ResolutionDecode =
            new Dictionary<ViolationResolution, string>
            {
                [ViolationResolution.NotConfirmed] = "Не подтвердилось",
                [ViolationResolution.MemberWarned] = "Участник предупреждён",
                [ViolationResolution.MemberRemoved] = "Участник удалён",
                [ViolationResolution.Resolved] = "Устранено"
            };

        /// <summary>
        /// Any code absent from both tables decodes to DefaultReasonDecode rather than throwing.
        /// </summary>
        public static string DecodeReason(string reason) =>
            ReasonDecodeWithTesting.TryGetValue(reason, out var result) ? result : DefaultReasonDecode;

        public ViolationData(JObject importData, string fileName)
        {
            Parse(importData, fileName);
        }

        private void Parse(IDictionary<string, JToken> importData, string fileName)
        {
            SourceFileName = fileName;
            Id = -1;
            // The token text goes through int.Parse, so a non-numeric id throws out of the
            // constructor.
            if (importData.ContainsKey("id")) Id = int.Parse(importData["id"].ToString());

            // The keys channel_id, start_at, incident_type, point_code and resolve_state are read
            // without a presence check, so a record without any of them fails to load.
            StreamId = importData["channel_id"].ToString();
            Timestamp = (DateTime) importData["start_at"];
            // The month-day pattern and long time depend on the current culture, for example "June
            // 5, 10:15:00 AM" under en-US; the view's search link later cuts this back to its
            // first two words.
            TimestampText = Timestamp.ToString("M") + ", " + Timestamp.ToLongTimeString();

            Reason = importData["incident_type"].ToString();
            // When the code is not found, FirstOrDefault returns the default pair (null key, null
            // value), which equals default(KeyValuePair), so ReasonText becomes "Прочее".
            var reasonPair = ReasonDecodeWithTesting.FirstOrDefault(reasonPair1 => reasonPair1.Key == Reason);
            ReasonText = reasonPair.Equals(default(KeyValuePair<string, string>)) ? "Прочее" : reasonPair.Value;

            if (importData.ContainsKey("region_id")) RegionId = importData["region_id"].ToString();
            if (importData.ContainsKey("region_name")) RegionName = importData["region_name"].ToString();

            ObjectText = importData["point_code"].ToString();
            ObjectId = "";
            // Keeps digits in order and drops everything else, so "A-12b3" gives ObjectId "123",
            // and a code with no digits gives "".
            foreach (var c in ObjectText)
                if (c >= '0' && c <= '9') ObjectId += c;

            PlaceName = (string) importData["channel_name"] ?? "";

            ViolationText = (string) importData["note"] ?? "";

            // The flag is true only when the key exists and its value converts to true.
            IsOvz = importData.ContainsKey("with_disability") && (bool) importData["with_disability"];

            // Underscores are stripped and case is ignored, so "resolved_ppe" becomes
            // "resolvedppe" and matches ResolvedPpe. An unknown value throws, because this parse
            // has no fallback.
            ResolveState =
                (ViolationResolveState) Enum.Parse(
                    typeof(ViolationResolveState),
                    importData["resolve_state"].ToString().Replace("_", ""), true);
            try
            {
                // Set before the parse so that a missing "resolution" key, which makes ToString
                // throw on null, or an unknown value leaves NotConfirmed in place.
                Resolution = ViolationResolution.NotConfirmed;
                Resolution =
                    (ViolationResolution) Enum.Parse(typeof(ViolationResolution),
                        importData["resolution"].ToString().Replace("_", ""), true);
            }
            catch
            {
            }

            if (importData.ContainsKey("ppe_resolved_at"))
            {
                // If the key is present but its text is not a parseable date, PpeResolvedAt stays
                // null, and the resolution prefix below is skipped.
                if (DateTime.TryParse(importData["ppe_resolved_at"]?.ToString() ?? "", out var ppeResolvedAt))
                    PpeResolvedAt = ppeResolvedAt;
            }

            PpeResolver = importData["ppe_resolver"]?.ToString();
            PpeResolverNote = "";
            if(PpeResolvedAt != null){
                PpeResolverNote = ResolutionDecode[Resolution] + ". ";
            }
            // Because ?? binds tighter than +=, this appends ppe_resolve_comment, or
            // ppe_resolve_note when there is no comment, or nothing, after any resolution prefix.
            PpeResolverNote += (string) importData["ppe_resolve_comment"] ?? (string) importData["ppe_resolve_note"] ?? "";

            if (importData.ContainsKey("oiv_resolved_at"))
            {
                if (DateTime.TryParse(importData["oiv_resolved_at"]?.ToString() ?? "", out var oivResolvedAt))
                    OivResolvedAt = oivResolvedAt;
            }

            OivResolver = importData["oiv_resolver"]?.ToString();
            // Unlike the PPE note, this may stay null; the view then shows a placeholder instead.
            OivResolverNote = (string) importData["oiv_resolve_note"];
        }
    }
}
