/*
 * Shows violation records merged from local JSON files and a sync service, filters them, and plays
 * archive video for a chosen record in an embedded camera viewport. When SyncViolations raises
 * OnUpdated, the list is rebuilt on the UI thread and FilterSettingsChanged then decides what each
 * row shows, based on the reason, source and OVZ controls and the search text. A 100 ms timer
 * keeps the login block and the track bar window in step with the viewport's render position. The
 * track bar, rewind, forward and pause handlers share one UTC position and restart playback
 * through StartViolationsArchivePlayback. The viewport is created in the Loaded handler, and most
 * handlers dereference it without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DordaVio.StreamsWrapper;
using ConfigLib;
using ZalneTo;
using melrilor20xx.Controls.Common;
using melrilor20xx.Controls.Navigation;
using melrilor20xx.Controls.Video_window;
using melrilor20xx.Violations.Model;
using LanguageLib;
using LoggerLib;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json.Linq;
using utils;
using ApiUnbuffered = ZalneTo.ApiUnbuffered;
using ExportsTaskbaseClass = melrilor20xx.VideoDownload.ExportsTaskbase;

namespace melrilor20xx.Violations;

public partial class ViolationsControl
{
    /// <summary>
    /// Created and started in the Loaded handler; its callback runs on the UI dispatcher every 100
    /// ms.
    /// </summary>
    private DispatcherTimer _trackBarRefreshTimer;
    /// <summary>
    /// Its OnUpdated handler is subscribed in the constructor and marshals its work onto the UI
    /// thread with Dispatcher.Invoke.
    /// </summary>
    public SyncViolations SyncViolations = new();
    /// <summary>
    /// UTC playback position used by rewind, forward and pause; while it holds DateTime.MinValue,
    /// rewind and forward do nothing.
    /// </summary>
    private DateTime _lastViolationsNavButtonTimestamp = DateTime.MinValue;
    private CameraViewport _violationsViewport;
    /// <summary>
    /// Width of the visible track bar window in seconds, read once from config with a default of
    /// 300.
    /// </summary>
    private readonly int _trackBarRange = ConfigCorewrap._CfgGetInt("TrackBarRangeSeconds", 5 * 60);
    /// <summary>
    /// Re-entrancy guards: while a filter handler checks or unchecks boxes in bulk, the
    /// Checked/Unchecked events raised by those changes return early instead of cascading again and
    /// re-filtering for every box.
    /// </summary>
    private bool _suppressFilterCheck, _suppressFilterUncheck;
    /// <summary>
    /// UTC render position, overwritten on every timer tick even when it is invalid; the forward
    /// button compares it with the current time.
    /// </summary>
    private DateTime _lastNavButtonTimestamp = DateTime.MinValue;

    /// <summary>
    /// The pause button is routed to ViolationsStopButtonClick, which toggles between pause and
    /// resume.
    /// </summary>
    public ViolationsControl() {
        InitializeComponent();
        ViolationsPauseButton.Click += (button, e) => ViolationsStopButtonClick(button);
        ViolationsRewindButton.Click += (button, e) => ViolationsRewindButtonClick(button);
        ViolationsForwardButton.Click += (button, e) => ViolationsForwardButtonClick(button);
        SyncViolations.OnUpdated += SyncViolationsOnOnUpdated;
    }

    /// <summary>
    /// Builds the viewport with its close, replace and add-layer controls hidden, then starts the
    /// refresh timer and checks every source and reason box so that all rows are visible at first.
    /// </summary>
    private void ViolationsControlLoaded(object sender, RoutedEventArgs e) {
        _violationsViewport = new CameraViewport {
            Margin = new Thickness(20, 20, 20, 100),
            CloseCameraGrid = { Visibility = Visibility.Collapsed },
            ReplaceCameraGrid = { Visibility = Visibility.Collapsed },
            AddCameraLayerGrid = { Visibility = Visibility.Collapsed }
        };
        UpdateProfileInfo();
        // Side-button clicks in this viewport go to the main window's layout handler.
        _violationsViewport.OnSideButtonClick += MainWindow.Instance.HostLayout.cameraViewport_OnSideButtonClick;
        ViewportGrid.Children.Add(_violationsViewport);
        // Bound to the current dispatcher, so the callback can touch UI elements directly.
        _trackBarRefreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(100.0),
                                                    DispatcherPriority.Normal,
                                                    TrackBarRefreshTimerCallback,
                                                    Dispatcher.CurrentDispatcher);
        _trackBarRefreshTimer.Start();

        SelectAllSources();
        SelectAllFilters();
    }

    private void UpdateProfileInfo() {
        // Profile index 0 selects the first label; any other index selects the second.
        Profile.Text = SyncClient.ProfileIndex == 0 ? "ЕГЭ" : "ОГЭ";
    }

    private void TrackBarRefreshTimerCallback(object sender, EventArgs eventArgs) {
        // WaitOne(0) polls the handle without blocking; a signalled handle means the session is
        // authenticated.
        if (SyncViolations.IsAuthentificated.WaitOne(0)) {
            NewAuth.Visibility = Visibility.Collapsed;
            AuthDoneBlock.Visibility = Visibility.Visible;
            AuthPpeNumber.Text = "ППЭ " + SyncViolations.CurrentPpe;
        } else {
            NewAuth.Visibility = Visibility.Visible;
            AuthDoneBlock.Visibility = Visibility.Collapsed;
            // While logged out, the status text is replaced by a not-refreshing note until the
            // next sync update rewrites it.
            NoRefreshWarn.Text = "(не обновляются)";
        }

        if (_violationsViewport == null) {
            return;
        }

        // The render position is a unix timestamp; it is converted to UTC for navigation and to
        // local time for the track bar.
        var unixTimestamp = _violationsViewport.RenderTimestamp.Value;
        var utcTimestamp = unixTimestamp.UnixTimeToDateTime();
        var localTimestamp = utcTimestamp.ToLocalTime();
        _lastNavButtonTimestamp = utcTimestamp;

        // Positions earlier than unix time 1000 are treated as "nothing rendered". The bar
        // collapses to one fixed point and the navigation position is left unchanged.
        if (utcTimestamp < 1000.0.UnixTimeToDateTime()) {
            ViolationsTrackBar.End = new DateTime(2012, 1, 1);
            ViolationsTrackBar.Begin = ViolationsTrackBar.End;
            ViolationsTrackBar.CursorTimestamp = ViolationsTrackBar.End;
            return;
        }
        _lastViolationsNavButtonTimestamp = utcTimestamp;

        // The window is centred on the cursor but its end is held back to two minutes before now.
        // Example: with a range of 300 s and a cursor at 10:00:00, the end is 10:02:30 and the
        // begin 09:57:30. If the time is now 10:03:00, the limit 10:01:00 applies instead, giving
        // 09:56:00–10:01:00 with the cursor off-centre.
        var end = localTimestamp + TimeSpan.FromSeconds(_trackBarRange / 2.0);
        var lim = DateTime.Now - TimeSpan.FromSeconds(120.0);
        if (end > lim)
            end = lim;
        ViolationsTrackBar.End = end;
        ViolationsTrackBar.Begin = end - TimeSpan.FromSeconds(_trackBarRange);
        ViolationsTrackBar.CursorTimestamp = localTimestamp;
    }

    private void SyncViolationsOnOnUpdated(SyncViolations syncViolations) {
        // Invoke blocks the raising thread until the UI work finishes.
        Dispatcher.Invoke(() => {
            // Re-enables the button that RefreshViolationsClick disabled.
            RefreshViolationsButton.IsEnabled = true;
            NoRefreshWarn.Text = $"(обновлено {DateTime.Now:T})";
            try {
                // Local and synced records are merged into one list; their order does not matter
                // because the list is sorted by time below.
                var localViolations = GetLocalViolations();
                localViolations.AddRange(syncViolations.GetViolationsData());

                // Black means offline or not authenticated. Otherwise orange-red means at least
                // one record is NotResolved and green means none are.
                if (!SyncViolations.IsOnline.WaitOne(0) ||
                    !SyncViolations.IsAuthentificated.WaitOne(0)) {
                    RefreshStateRect.Fill = Brushes.Black;
                } else {
                    RefreshStateRect.Fill = localViolations.Any(violation =>
                        violation.ResolveState == ViolationResolveState.NotResolved)
                        ? Brushes.OrangeRed
                        : Brushes.LawnGreen;
                }

                // Sorts newest first; equal timestamps keep no defined order.
                localViolations.Sort((data, violationData) =>
                    data.Timestamp > violationData.Timestamp ? -1 :
                    data.Timestamp < violationData.Timestamp ? 1 :
                    0);

                ViolationsNotFound.Visibility = localViolations.Count < 1
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                // Existing rows are reused and only the shortfall is created, collapsed and
                // without data. Example: 3 rows and 5 records adds 2 rows.
                var remaining = localViolations.Count - ViolationsList.Children.Count;
                for (; remaining > 0; remaining--) {
                    ViolationsList.Children.Add(new ViolationView(null) {
                        SearchLinkClicked = (_, text) => {
                            SearchByDescBox.Text = text;
                        },
                        PlaybackClicked = ViolationPlaybackClicked,
                        EditClicked = ViolationEditClicked,
                        Clicked = ViolationClicked,
                        Visibility = Visibility.Collapsed
                    });
                }

                // Assigns records to rows in sorted order and makes each assigned row visible;
                // FilterSettingsChanged hides some of them again afterwards.
                var render = 0;
                foreach (var v in ViolationsList.Children.Cast<ViolationView>()) {
                    if (render >= localViolations.Count) {
                        break;
                    }
                    v.ViolationData = localViolations[render++];
                    v.Visibility = Visibility.Visible;
                }
                // Drops surplus rows from the end. Example: 7 rows and 5 records removes the rows
                // at indexes 5 and 6.
                var cutOff = ViolationsList.Children.Count - localViolations.Count;
                if (cutOff > 0) {
                    ViolationsList.Children.RemoveRange(localViolations.Count, cutOff);
                }
                FilterSettingsChanged();
            } catch (Exception ex) {
                LoggerCorewrap._LogDebug("Error while refreshing violations list: {0}", ex.Message);
            }
        });
    }

    /// <summary>
    /// Asks for a sync, whose update rebuilds the list including local files, and stops playback;
    /// the viewport must already exist.
    /// </summary>
    public void ReloadLocalViolations() {
        SyncViolations.SyncNow();
        _violationsViewport.StopPlayback(false);
    }

    /// <summary>
    /// Uses the configured storage folder and creates it if it is missing. Each file is parsed as
    /// JSON, and files that cannot be read or parsed are skipped silently. The descending path
    /// order is later replaced by the timestamp sort in the update handler.
    /// </summary>
    public List<ViolationData> GetLocalViolations() {
        // The config key itself is passed through TR before lookup, with null as the default.
        var violationsPath = ConfigCorewrap._CfgGet(LanguageCorewrap.TR("/melrilor2025/AddViolation/ViolationsStorageFolder"), null);
        violationsPath = ExportsTaskbaseClass.FormatRootPath(violationsPath);
        if (!Directory.Exists(violationsPath)) {
            Directory.CreateDirectory(violationsPath);
        }
        var localFiles = Directory.EnumerateFiles(violationsPath).ToList();
        localFiles.Sort();
        localFiles.Reverse();
        var rawViolations = new List<ViolationData>();
        foreach (var file in localFiles) {
            try {
                var fileContent = File.ReadAllText(file);
                var json = JObject.Parse(fileContent);
                rawViolations.Add(new ViolationData(json, file));
            } catch {
                // ignored
            }
        }
        return rawViolations;
    }

    /// <summary>
    /// Closes the proceed appendix on every row, including the one that was clicked.
    /// </summary>
    private void ViolationClicked(object sender) {
        foreach (var view in ViolationsList.Children.OfType<ViolationView>()) {
            view.CloseProceedAppendix();
        }
    }

    /// <summary>
    /// Editing is refused when the record's stream id no longer resolves to a host. Otherwise a
    /// modal editor opens prefilled from the row, and an accepted result triggers a sync and a
    /// re-filter.
    /// </summary>
    private void ViolationEditClicked(object sender) {
        var v = (ViolationView)sender;
        if (string.IsNullOrEmpty(StreamsWrapper.Instance()
                                               .GetFqdnByStreamId(v.ViolationData.StreamId))) {
            MessageBox.Show("Редактирование нарушения невозможно - " +
                            "ПАК, для которого было создано нарушение, " +
                            "отсутствует в общем списке ПАК",
                            "Ошибка редактирования",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
            return;
        }
        var newViolationWindow = new AddViolation {
            Owner = MainWindow.Instance,
            DataContext = new AddViolationViewModel(v.ViolationData.Timestamp,
                                                    v.ViolationData.StreamId,
                                                    v.ViolationData.SourceFileName,
                                                    v.ViolationText.Text,
                                                    v.ViolationData.Reason)
        };
        var result = newViolationWindow.ShowDialog();
        // ShowDialog returns a nullable bool; only an explicit true counts as saved.
        if (result.HasValue && result.Value) {
            ReloadLocalViolations();
            FilterSettingsChanged();
        }
    }

    /// <summary>
    /// If the button currently shows Play, meaning paused, master time is resumed first. An empty
    /// place id or camera index -1 stops playback and clears the highlight; anything else switches
    /// the viewport to this row.
    /// </summary>
    private void ViolationPlaybackClicked(object sender,
                                          string placeId,
                                          int cameraIndex,
                                          DateTime timestamp) {
        if (ViolationsPauseButton.Icon == AppBarButton.IconType.Play) {
            ViolationsStopButtonClick(ViolationsPauseButton);
        }
        if (placeId != "" && cameraIndex != -1) {
            // Tag holds the row that is currently playing; that row's playback state is reset
            // before another row takes over.
            if (_violationsViewport.Tag is ViolationView prevView) {
                prevView.ResetPlayback();
            }
            var v = (ViolationView)sender;
            _violationsViewport.PlaceId = placeId;
            _violationsViewport.CameraIndex = cameraIndex;
            _violationsViewport.Tag = v;
            _violationsViewport.AttachedViolation = v.ViolationData;
            MarkViolationByObjectPointer(sender, true);
            StartViolationsArchivePlayback(timestamp);
        } else {
            MarkViolationByObjectPointer(sender, false);
            _violationsViewport.StopPlayback(false);
        }
    }

    /// <summary>
    /// Each of these four helpers snapshots the panel's checkboxes and sets every one. Each change
    /// can raise Checked/Unchecked, which is why their callers set the suppress flags first.
    /// </summary>
    private void SelectAllFilters() {
        FilterChecks.Children.OfType<CheckBox>().ToArray().ForEach(checkBox =>
        {
            checkBox.IsChecked = true;
        });
    }

    private void UnselectAllFilters() {
        FilterChecks.Children.OfType<CheckBox>().ToArray().ForEach(checkBox =>
        {
            checkBox.IsChecked = false;
        });
    }

    private void SelectAllSources() {
        SourceChecks.Children.OfType<CheckBox>().ToArray().ForEach(checkBox =>
        {
            checkBox.IsChecked = true;
        });
    }

    private void UnselectAllSources() {
        SourceChecks.Children.OfType<CheckBox>().ToArray().ForEach(checkBox =>
        {
            checkBox.IsChecked = false;
        });
    }

    /// <summary>
    /// Every checkbox in the panel needs a non-null Tag, because Tag.ToString() is called on each
    /// one.
    /// </summary>
    private void UncheckTag(Panel element, string tag) {
        foreach (var checkBox in element.Children.OfType<CheckBox>()) {
            if (checkBox.Tag.ToString() == tag) {
                checkBox.IsChecked = false;
            }
        }
    }

    /// <summary>
    /// Checking "srcAny" checks every source and checking "any" checks every reason; any other box
    /// just re-filters. The flags stop the resulting events from re-entering this method.
    /// </summary>
    private void ViolationListFilterChecked(object sender, RoutedEventArgs e) {
        if (_suppressFilterCheck)
            return;
        var cb = (CheckBox)sender;
        _suppressFilterCheck = _suppressFilterUncheck = true;
        if (cb.Tag.ToString() == "srcAny") SelectAllSources();
        if (cb.Tag.ToString() == "any") SelectAllFilters();
        _suppressFilterCheck = _suppressFilterUncheck = false;
        FilterSettingsChanged();
    }

    /// <summary>
    /// Unchecking "any" clears all reason boxes, and unchecking any other reason clears "any" so
    /// that it never stays on with a gap. Sources follow the same pattern with "srcAny". Any box
    /// whose parent is not FilterChecks is treated as a source box.
    /// </summary>
    private void ViolationListFilterUnchecked(object sender, RoutedEventArgs e) {
        if (_suppressFilterUncheck)
            return;
        var cb = (CheckBox)sender;
        _suppressFilterCheck = _suppressFilterUncheck = true;
        if (cb.Parent.Equals(FilterChecks)) {
            if (cb.Tag.ToString() == "any") UnselectAllFilters();
            else UncheckTag(FilterChecks, "any");
        } else {
            if (cb.Tag.ToString() == "srcAny") UnselectAllSources();
            else UncheckTag(SourceChecks, "srcAny");
        }
        _suppressFilterCheck = _suppressFilterUncheck = false;
        FilterSettingsChanged();
    }

    private void SearchByDescBoxTextChanged(object sender, TextChangedEventArgs e) {
        FilterSettingsChanged();
    }

    /// <summary>
    /// Decides each row's visibility from the checked reason tags, the selected OVZ radio, the
    /// checked sources and the search text, then updates the not-found label. If no OVZ radio is
    /// selected, nothing is changed.
    /// </summary>
    private void FilterSettingsChanged() {
        var filters = FilterChecks
                      .Children.OfType<CheckBox>()
                      .Where(checkBox => checkBox.IsChecked == true)
                      .Select(checkBox => checkBox.Tag.ToString())
                      .ToArray();

        var sources = SourceChecks
            .Children.OfType<CheckBox>()
            .Where(checkBox => checkBox.IsChecked == true)
            .Select(checkBox => checkBox.Tag.ToString())
            .ToArray();

        var ovz = OvzPanel.Children.OfType<RadioButton>()
                          .FirstOrDefault(radio => radio.IsChecked == true)
                          ?.Tag?.ToString().ToLower();
        if (ovz == null) {
            return;
        }

        var render = 0;

        var localEnabled = sources.Contains("srcLocal");
        var archiveSite = sources.Contains("srcSite");
        var archiveSiteReq = sources.Contains("srcSiteReq");

        foreach (var v in ViolationsList.Children.OfType<ViolationView>()) {
            var vData = v.ViolationData;
            // Rows without data, created but never assigned, keep their current visibility and do
            // not count.
            if (vData == null) {
                continue;
            }

            // The OVZ tag is lowercased: "any" skips the check, "is" keeps only OVZ records, and
            // any other tag keeps only non-OVZ records.
            var isVisible = filters.Contains(vData.Reason) || filters.Contains("any");
            if (ovz != "any") {
                isVisible &= vData.IsOvz == (ovz == "is");
            }
            // A non-negative Id marks a synced record, shown with srcSite, or with srcSiteReq when
            // it is still NotResolved. A negative Id marks a local file, shown only with srcLocal.
            if (vData.Id >= 0) {
                isVisible &= archiveSite || (archiveSiteReq && vData.ResolveState == ViolationResolveState.NotResolved);
            } else {
                isVisible &= localEnabled;
            }

            // Case-insensitive substring search over the fields joined with no separator, so a
            // match can span two fields. Example: text "abc" followed by region "def" matches the
            // search "cd".
            if (isVisible && SearchByDescBox.Text.Length > 0) {
                isVisible = (vData.ViolationText.ToLower() + (vData.RegionName ?? "").ToLower() +
                             vData.PlaceName.ToLower() + (vData.ObjectText ?? "").ToLower() +
                             vData.TimestampText.ToLower()).Contains(SearchByDescBox.Text.ToLower());
            }

            v.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            render += isVisible ? 1 : 0;
        }

        // Shows "not found" only when no row is visible.
        ViolationsNotFound.Visibility = render > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Despite the name, this opens a save-file dialog with an xlsx filter; it returns "" when the
    /// user cancels.
    /// </summary>
    private string BrowseFolder(string initialFileName) {
        using var dialog = new CommonSaveFileDialog {
            DefaultFileName = initialFileName,
            EnsureFileExists = false,
            EnsureValidNames = true,
            EnsurePathExists = true
        };
        dialog.Filters.Add(new CommonFileDialogFilter("Excel file", "xlsx"));
        if (dialog.ShowDialog(MainWindow.Instance) == CommonFileDialogResult.Ok) {
            return dialog.FileName;
        }
        return "";
    }

    /// <summary>
    /// Exports the data of every row in the list, regardless of its Visibility. Any failure,
    /// including in the default name or the save, is shown in an error box.
    /// </summary>
    private void ExportViolationsClick(object sender, RoutedEventArgs e) {
        var exportFileName = "";
        try {
            var renderedViolations = ViolationsList
                                     .Children.OfType<ViolationView>()
                                     .Select(view => view.ViolationData)
                                     .ToList();

            exportFileName = Services.ExportViolationService.GetExportFileName(renderedViolations);
            var selectedFileName = BrowseFolder(exportFileName);
            if (selectedFileName == "") {
                return;
            }

            // Adds the extension when it is missing or different. Example: "report" becomes
            // "report.xlsx", while "report.XLSX" is kept as it is.
            if (Path.GetExtension(selectedFileName)?.ToLower() != ".xlsx") {
                selectedFileName += ".xlsx";
            }

            Services.ExportViolationService.ExportViolationsToFile(renderedViolations, selectedFileName);
        } catch (Exception ex) {
            MessageBox.Show("Не удалось выгрузить нарушения: " + ex.Message, "Ошибка экспорта",
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ViolationsSearchClearClick(object sender) {
        SearchByDescBox.Text = "";
    }

    /// <summary>
    /// Plays the first two streams of the selected place and pads with "" when there are fewer.
    /// Example: one stream "a" becomes ["a", ""]. The place id is also used as the host name for
    /// the camera description lookup.
    /// </summary>
    private void StartViolationsArchivePlayback(DateTime timestamp) {
        if (_violationsViewport.PlaceId != "") {
            var place = _violationsViewport.PlaceId;
            var streamsOfPlace = StreamsWrapper.Instance().EnumerateStreams(place).ToList();
            while (streamsOfPlace.Count < 2) {
                streamsOfPlace.Add("");
            }
            var ptz = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(place);
            _violationsViewport.StartPlayback(
                ptz.GetRawArchiveUrlForStreamId(streamsOfPlace[0]),
                ptz.GetRawArchiveUrlForStreamId(streamsOfPlace[1]),
                timestamp);
        }
    }

    /// <summary>
    /// Stores the cursor as the new UTC position, so rewind and forward continue from where the
    /// user clicked.
    /// </summary>
    private void ViolationsTrackBarCursorChanged(object sender, DateTime ts) {
        _lastViolationsNavButtonTimestamp = ts.ToUniversalTime();
        // The timeline works in local time while playback, rewind and forward expect UTC.
        StartViolationsArchivePlayback(ts.ToUniversalTime());
    }

    /// <summary>
    /// Steps back by the configured seconds (default 300), which are read on every click, and
    /// restarts playback. Example: 10:05:00 UTC becomes 10:00:00.
    /// </summary>
    private void ViolationsRewindButtonClick(object sender) {
        if (_lastViolationsNavButtonTimestamp == DateTime.MinValue) {
            return;
        }
        _lastViolationsNavButtonTimestamp -= TimeSpan.FromSeconds(ConfigCorewrap._CfgGetInt("RewindStepSeconds", 5 * 60));
        StartViolationsArchivePlayback(_lastViolationsNavButtonTimestamp);
    }

    private void ViolationsForwardButtonClick(object sender) {
        if (_lastViolationsNavButtonTimestamp == DateTime.MinValue) {
            return;
        }
        // The step is added even when playback is not restarted, so repeated presses add up until
        // the condition below allows a restart.
        _lastViolationsNavButtonTimestamp += TimeSpan.FromSeconds(ConfigCorewrap._CfgGetInt("FastForwardStepSeconds", 5 * 60));
        // Forward playback only restarts when the last render position (UTC) is over two minutes
        // old, keeping it out of the most recent archive.
        if (_lastNavButtonTimestamp + TimeSpan.FromSeconds(120) < DateTime.UtcNow) {
            StartViolationsArchivePlayback(_lastViolationsNavButtonTimestamp);
        }
    }

    /// <summary>
    /// A Pause icon means playback is running. Pressing it pauses, stores the current UTC render
    /// position and stops master time; pressing the Play icon starts master time again. With no
    /// place selected, nothing happens.
    /// </summary>
    private void ViolationsStopButtonClick(object sender) {
        var button = (AppBarButton)sender;
        if (string.IsNullOrEmpty(_violationsViewport.PlaceId)) {
            return;
        }
        if (button.Icon == AppBarButton.IconType.Pause) {
            button.Icon = AppBarButton.IconType.Play;
            button.ToolTip = "Воспроизведение";
            _lastViolationsNavButtonTimestamp = _violationsViewport.RenderTimestamp.Value.UnixTimeToDateTime();
            ApiUnbuffered.GetMasterTime().Stop();
        } else {
            button.Icon = AppBarButton.IconType.Pause;
            button.ToolTip = "Пауза";
            ApiUnbuffered.GetMasterTime().Start();
        }
    }

    /// <summary>
    /// Highlights the given row when mark is true and clears the background of all the others.
    /// </summary>
    private void MarkViolationByObjectPointer(object pointer, bool mark) {
        foreach (var view in ViolationsList.Children.OfType<ViolationView>()) {
            if (Equals(view, pointer)) {
                view.Background = mark ? Brushes.SandyBrown : Brushes.Transparent;
            } else {
                view.Background = Brushes.Transparent;
            }
        }
    }

    /// <summary>
    /// Resets every row's playback label, stops the viewport if it exists and sets the Pause icon,
    /// which ViolationPlaybackClicked treats as not paused.
    /// </summary>
    public void StopPlayback() {
        foreach (var viewChildren in ViolationsList.Children.OfType<ViolationView>()) {
            viewChildren.ResetPlayback();
            viewChildren.PlaybackLabel.IsEnabled = true;
            viewChildren.PlaybackLabel.IsInactive = false;
        }

        _violationsViewport?.StopPlayback(false);
        ViolationsPauseButton.Icon = AppBarButton.IconType.Pause;
    }

    /// <summary>
    /// Syncs only when the account update reports success; the profile label is refreshed either
    /// way.
    /// </summary>
    private void NewPpeAuthorization(object sender, RoutedEventArgs e) {
        if (SyncClient.UpdatePpeAccount()) {
            SyncViolations.SyncNow();
        }
        UpdateProfileInfo();
    }

    private void LogoutButton_OnClick(object sender, RoutedEventArgs e) {
        SyncViolations.Logout();
    }

    private void RefreshViolationsClick(object sender, RoutedEventArgs e) {
        // Stays disabled until the next OnUpdated re-enables it.
        RefreshViolationsButton.IsEnabled = false;
        SyncViolations.SyncNow();
    }

    private void OvzToggleButtonOnChanged(object sender, RoutedEventArgs e) {
        FilterSettingsChanged();
    }

    /// <summary>
    /// Adds one reason checkbox for each ReasonDecode entry. Its Tag is the key that
    /// FilterSettingsChanged compares with each record's Reason.
    /// </summary>
    private void ViolationsControl_OnInitialized(object sender, EventArgs e) {
        foreach (var keyValuePair in ViolationData.ReasonDecode) {
            FilterChecks.Children.Add(new CheckBox {
                Tag = keyValuePair.Key,
                Content = keyValuePair.Value
            });
        }
    }
}
