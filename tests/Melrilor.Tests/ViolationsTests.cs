/*
 * Tests violations below the WPF views: SyncClient calls against the test violations server in
 * Setup, the background sync of SyncViolations, local violation files, saving through
 * AddViolationViewModel, and the Excel export. Server violations are seeded through
 * _setup.Violations.Add, while local ones are written as JSON files and read back by
 * LocalViolations the way the control reads them. Merged lists are then compared by id, reason
 * text and resolve state. Each SyncViolations is logged out in finally, whatever the asserts did.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using melrilor20xx.Violations;
using melrilor20xx.Violations.Model;
using melrilor20xx.Violations.Services;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Melrilor.Tests
{
    [Collection("program")]
    public class ViolationsTests
    {
        /// <summary>
        /// SyncClient is reached by name; its static GetCurrentPpe, SetAccountData and
        /// UpdateViolation are invoked through Program.Call.
        /// </summary>
        private static readonly Type SyncClient = Program.Type("Violations.SyncClient");
        private readonly Setup _setup;

        public ViolationsTests(Setup setup)
        {
            _setup = setup;
        }

        /// <summary>
        /// Builds a violation in the server's JSON shape. The channel name embeds the point code:
        /// "0042" gives "Москва, ППЭ №0042, ауд. 15". resolve_state "new" reads back as
        /// ViolationResolveState.New.
        /// </summary>
        private static JObject Violation(string point, string type, DateTime at, string note = "")
        {
            return new JObject
            {
                ["channel_id"] = "usb-42-cam1", ["start_at"] = at, ["incident_type"] = type, ["point_code"] = point,
                ["region_id"] = "77", ["region_name"] = "Москва", ["channel_name"] = "Москва, ППЭ №" + point + ", ауд. 15", ["note"] = note,
                ["resolve_state"] = "new"
            };
        }

        /// <summary>The local violations as ViolationsControl.GetLocalViolations reads them (a WPF control).</summary>
        private static List<ViolationData> LocalViolations()
        {
            // Each file in the folder is one JSON violation. Its path is kept as the source file
            // name, which lets a later edit rewrite that same file.
            return Directory.GetFiles(Setup.ViolationsFolder).Select(f => new ViolationData(JObject.Parse(File.ReadAllText(f)), f)).ToList();
        }

        [Fact]
        public void SignedInPpeSeesItsServerViolationsWithLocalOnesAndResolvesOne()
        {
            // Two server violations are seeded: one for this point and one for point "0077". The
            // merged ids below show the sync returns only the one for the signed-in point.
            var talk = _setup.Violations.Add(Violation(Setup.PointCode, "talk", DateTime.UtcNow.AddHours(-2)));
            _setup.Violations.Add(Violation("0077", "telephone", DateTime.UtcNow.AddHours(-2)));
            // Clearing and recreating the folder leaves exactly the one local file written below.
            if (Directory.Exists(Setup.ViolationsFolder))
                Directory.Delete(Setup.ViolationsFolder, true);
            Directory.CreateDirectory(Setup.ViolationsFolder);
            var local = Violation(Setup.PointCode, "other", DateTime.Now.AddHours(-1), "Посторонний в аудитории");
            // A locally saved violation carries id -1 and the state not_resolved, which is also
            // what Save produces in the saved-violation test.
            local["id"] = -1;
            local["resolve_state"] = "not_resolved";
            // The name has the same shape Save gives a file: six date and time parts, the
            // channel's first two parts and a counter.
            File.WriteAllText(Path.Combine(Setup.ViolationsFolder, "2026_01_01_10_00_00_usb-42_1"), local.ToString());

            // The account window (UpdatePpeAccount, WPF) signs in with the account entered, then keeps it.
            Assert.Equal("42", Program.Call(SyncClient, "GetCurrentPpe", Setup.User, Setup.Password));
            // The account is stored before SyncViolations is created, so its sync signs in with
            // it.
            Program.Call(SyncClient, "SetAccountData", Setup.User, Setup.Password);
            var sync = new SyncViolations();
            try
            {
                // Setup.Pump keeps going until the first sync has delivered server violations.
                Setup.Pump(() => sync.GetViolationsData().Count > 0);
                Assert.Equal("42", sync.CurrentPpe);
                // Merged and sorted newest first. The local violation from an hour ago comes
                // before the server one from two hours ago, giving ids -1 then talk.
                var merged = LocalViolations().Concat(sync.GetViolationsData()).OrderByDescending(v => v.Timestamp).ToList();
                Assert.Equal(new[] { -1, talk }, merged.Select(v => v.Id));
                // Reason codes turn into display text: "other" gives "Прочие" and "talk" gives
                // "Разговоры".
                Assert.Equal(new[] { "Прочие", "Разговоры" }, merged.Select(v => v.ReasonText));
                Assert.Equal(ViolationResolveState.New, merged[1].ResolveState);

                // "Отработать" in ViolationView sends the chosen resolution and the comment.
                Program.Call(SyncClient, "UpdateViolation", talk, new JObject
                {
                    ["ppe_resolve_comment"] = "Участнику сделано замечание.", ["resolution"] = "member_warned", ["resolve_state_event"] = "resolve_ppe"
                });
                // The server applied the resolve_ppe event and now holds resolved_ppe.
                Assert.Equal("resolved_ppe", (string) _setup.Violations.Get(talk)["resolve_state"]);
                // SyncNow asks for a sync at once, and the pump then waits until the resolved
                // state has arrived locally.
                sync.SyncNow();
                Setup.Pump(() => sync.GetViolationsData().Single().ResolveState == ViolationResolveState.ResolvedPpe);
                var resolved = sync.GetViolationsData().Single();
                Assert.Equal(ViolationResolution.MemberWarned, resolved.Resolution);
                // The note read back starts with the text for member_warned and then carries the
                // comment that was sent.
                Assert.Equal("Участник предупреждён. Участнику сделано замечание.", resolved.PpeResolverNote);
                Assert.Equal(Setup.User, resolved.PpeResolver);
            }
            finally
            {
                // Logout runs whether or not an assert failed.
                sync.Logout();
            }
        }

        [Fact]
        public void WrongAccountIsAnswered401AndLeavesTheClientOnlineButSignedOut()
        {
            // A wrong password comes back as a WebException whose response has status 401
            // Unauthorized.
            var e = Assert.Throws<WebException>(() => Program.Call(SyncClient, "GetCurrentPpe", Setup.User, "wrong"));
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse) e.Response).StatusCode);

            Program.Call(SyncClient, "SetAccountData", Setup.User, "wrong");
            var sync = new SyncViolations();
            try
            {
                // WaitOne(0) tests the event without blocking, and Pump repeats it until the sync
                // is online. With the wrong account the sign-in event stays unset, and neither a
                // point nor any violation is loaded.
                Setup.Pump(() => sync.IsOnline.WaitOne(0));
                Assert.False(sync.IsAuthentificated.WaitOne(0));
                Assert.Null(sync.CurrentPpe);
                Assert.Empty(sync.GetViolationsData());
            }
            finally
            {
                sync.Logout();
            }
        }

        /// <summary>
        /// Run in the zone the program is used in (Moscow), where the local clock and UTC differ.
        /// AddViolationViewModel's constructor stops at SetPlacement (its error path names
        /// MessageBox), so the room fields it fills stay empty here.
        /// </summary>
        [Fact]
        public void SavedLocalViolationIsReadBackAndEditedInPlace()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            // The runtime takes the local zone from TZ. ClearCachedData makes TimeZoneInfo.Local
            // see the change, and finally undoes both steps the same way.
            Environment.SetEnvironmentVariable("TZ", "Europe/Moscow");
            TimeZoneInfo.ClearCachedData();
            try
            {
                // The folder is removed and not recreated; the file found afterwards shows that
                // Save creates the folder itself.
                if (Directory.Exists(Setup.ViolationsFolder))
                    Directory.Delete(Setup.ViolationsFolder, true);
                // Truncated to whole seconds, so 10:15:42.678 becomes 10:15:42.000. Equality with
                // the timestamp read back then does not depend on sub-second digits being kept.
                var at = new DateTime(DateTime.UtcNow.AddMinutes(-30).Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
                // Builds the view model as far as it gets without WPF, from the moment and the
                // channel. A new violation has no file, text or reason, hence the three nulls.
                var add = Program.BuiltUpToWpf<AddViolationViewModel>(at, "usb-42-cam1", null, null, null);
                add.SelectedViolation = new ViolationViewModel("cheatsheet", "Шпаргалка");
                add.ViolationDescription = "Шпаргалка в рукаве";
                Program.Call(add, "Save");

                var saved = Assert.Single(LocalViolations());
                Assert.Matches(@"^\d{4}(_\d\d){5}_usb-42_1$", Path.GetFileName(saved.SourceFileName));
                Assert.Equal((-1, "usb-42-cam1", "cheatsheet", "Шпаргалка в рукаве"), (saved.Id, saved.StreamId, saved.Reason, saved.ViolationText));
                // Although the placement step stops early, the point and region still reach the
                // saved file.
                Assert.Equal(("0042", "77", "Москва", ViolationResolveState.NotResolved), (saved.ObjectText, saved.RegionId, saved.RegionName, saved.ResolveState));
                // Given in UTC and read back in local time. Under Moscow time the two differ, so
                // this checks a real conversion.
                Assert.Equal(at.ToLocalTime(), saved.Timestamp);

                // "Изменить" in ViolationsControl opens the dialog with what was read back.
                var edit = Program.BuiltUpToWpf<AddViolationViewModel>(saved.Timestamp, saved.StreamId, saved.SourceFileName, saved.ViolationText, saved.Reason);
                edit.SelectedViolation = new ViolationViewModel("talk", "Разговоры");
                edit.ViolationDescription = "Разговаривал с соседом";
                Program.Call(edit, "Save");

                var edited = Assert.Single(LocalViolations());
                Assert.Equal((saved.SourceFileName, "talk", "Разговаривал с соседом"), (edited.SourceFileName, edited.Reason, edited.ViolationText));
                Assert.Equal(saved.Timestamp, edited.Timestamp);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void ExportedWorkbookHoldsTheRowsGiven()
        {
            var rows = new[]
            {
                new ViolationData(Violation(Setup.PointCode, "talk", DateTime.Now.AddHours(-1), "Разговоры на экзамене"), ""),
                new ViolationData(Violation(Setup.PointCode, "ft_no_sound", DateTime.Now.AddHours(-2)), "")
            };
            // The export name is built from the rows: region "77" and point "0042" give the 770042
            // after the prefix.
            var file = Path.Combine(Setup.WorkDir, ExportViolationService.GetExportFileName(rows));
            Assert.StartsWith("cctv_markers_770042_", Path.GetFileName(file));

            ExportViolationService.ExportViolationsToFile(rows, file);

            using (var stream = File.OpenRead(file))
            {
                // NPOI reads the written workbook back to get the "Нарушения" sheet.
                var sheet = new XSSFWorkbook(stream).GetSheet("Нарушения");
                // Takes the first eight cells of row i as strings. LastRowNum is zero-based, so a
                // header plus two data rows gives 2.
                string[] Row(int i) => Enumerable.Range(0, 8).Select(c => sheet.GetRow(i).GetCell(c).StringCellValue).ToArray();
                Assert.Equal(2, sheet.LastRowNum);
                Assert.Equal(new[] { "Дата и время", "Тип", "Регион", "Объект", "Аудитория и камера", "Место установки", "IP адрес", "Описание" }, Row(0));
                // The placement and IP columns stay empty for these rows. The incident type is
                // shown as text, for example ft_no_sound becomes "Нет звука", and an empty note
                // gives an empty description.
                Assert.Equal(new[] { rows[0].TimestampText, "Разговоры", "Москва", "0042", "Москва, ППЭ №0042, ауд. 15", "", "", "Разговоры на экзамене" }, Row(1));
                Assert.Equal(new[] { rows[1].TimestampText, "Нет звука", "Москва", "0042", "Москва, ППЭ №0042, ауд. 15", "", "", "" }, Row(2));
            }
        }
    }
}
