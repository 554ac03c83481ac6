/*
 * Wires the main window together. The constructor sets Instance, creates the device register with
 * credentials from configuration, gets the archive crawler and export worker, subscribes to the
 * layout's events and starts a half-second timer that keeps the archive slider in step with
 * playback. Loading fills the places list and layouts combo, then picks a grid and restores saved
 * cameras. Closing saves cameras, cancels GlobalShutdownToken and disposes the workers before
 * flushing configuration and log.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ConfigLib;
using DordaVio.ArchiveCrawler;
using DordaVio.StreamsWrapper;
using LoggerLib;
using melrilor20xx.Classes;
using melrilor20xx.Controls;
using melrilor20xx.Controls.Video_window;
using melrilor20xx.VideoDownload;
using melrilor20xx.Violations.Model;

namespace melrilor20xx
{
    /// <summary>
    /// The main window: the device list, the camera layout with its layouts list and archive
    /// navigation, and the violations tab. It starts the device register, the archive crawler and
    /// the export worker, and stops them when it closes.
    /// </summary>
    public partial class MainWindow
    {
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// The source is static, so everything reading GlobalShutdownToken shares one token;
        /// MainWindowClosing cancels it.
        /// </summary>
        private static readonly CancellationTokenSource ShutdownTokenSource = new CancellationTokenSource();

        public static CancellationToken GlobalShutdownToken => ShutdownTokenSource.Token;

        /// <summary>
        /// Built-in layouts: square grids, row by row, as the "top,left,width,height" percent
        /// rectangles that Parse reads.
        /// </summary>
        private static readonly int[] GridSizes = { 1, 2, 3, 4 };

        private readonly ArchiveCrawler _archiveCrawler;
        private readonly ExportsWorker _exportsWorker;
        private readonly LayoutsStorage _layoutsStorage = new LayoutsStorage();

        public MainWindow()
        {
            // Controls read Instance while they are being built.
            Instance = this;

            var register = StreamsWrapper.Instance(new NetworkCredential(
                ConfigCorewrap._CfgGet("DeviceUserName"), ConfigCorewrap._CfgGet("DevicePassword")));
            register.GlobalShutdownToken = GlobalShutdownToken;
            // Subscribed before InitializeComponent. The handler only queues its work on the
            // dispatcher, so it does not touch the places list from the register's thread.
            register.CameraUpdated += RegisterOnCameraUpdated;
            _archiveCrawler = ArchiveCrawler.Instance();

            InitializeComponent();

            _exportsWorker = new ExportsWorker();

            HostLayout.OnViewportClick += HostLayoutOnViewportClick;
            HostLayout.PreviewSideButtonClick += HostLayoutOnPreviewSideButtonClick;
            HostLayout.OnViewportExport += HostLayoutOnViewportExport;
            HostLayout.FullScreenClick += HostLayoutOnFullScreenClick;

            // The timer ticks on the window's dispatcher every 500 ms, so the tick handler may
            // touch controls directly. It is not kept in a field and is never stopped.
            new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, ArchiveSliderTimerTick, Dispatcher).Start();
        }

        private void MainWindowLoaded(object sender, RoutedEventArgs e)
        {
            PlacesList.ReloadPlacesList();
            // Must run before the selection below. Built-in layouts are added first in GridSizes
            // order, so index 1 (the position of 2) is the "2 x 2" item, and selecting it runs
            // LayoutComboSelectionChanged to build the grid.
            FillLayoutsList();
            UpdateMonthText();

            // The first grid with room for 4 cameras, then the cameras saved at the last closing.
            LayoutCombo.SelectedIndex = Array.IndexOf(GridSizes, 2);
            HostLayout.LoadCamerasListFromConfig();
        }

        private void MainWindowClosing(object sender, CancelEventArgs e)
        {
            // Layouts are flushed when they are edited or removed.
            HostLayout.FlushCamerasListToConfig();
            // Cancelled before streams stop and workers are disposed, so work that watches
            // GlobalShutdownToken is told to end first.
            ShutdownTokenSource.Cancel();
            HostLayout.StopAllStreamsWithResume(true);
            ViolationsControlInstance.StopPlayback();
            _exportsWorker.Dispose();
            _archiveCrawler.Dispose();
            StreamsWrapper.Instance().Dispose();
            // Configuration and log are flushed last, after every step that might still write to
            // them.
            ConfigCorewrap.Flush();
            LoggerCorewrap.Flush();
        }

        /// <summary>
        /// Opens the export window with no preset time range.
        /// </summary>
        public void ShowVideoExportWindow(string placeId) => ShowVideoExportWindow(placeId, null, null);

        private void ShowVideoExportWindow(string placeId, DateTime? from, DateTime? to)
        {
            new VideoExportAddTaskWindow(_exportsWorker)
            {
                SelectedPlaceId = placeId,
                InitialFromTimestamp = from,
                InitialToTimestamp = to,
                Owner = this
            }.Show();
        }

        #region Device list

        /// <summary>
        /// Raised by the register's own threads for each device heard of.
        /// </summary>
        private void RegisterOnCameraUpdated(CameraDescription cameraDescription)
        {
            // BeginInvoke moves the work to the UI thread without blocking the register's thread.
            // A known Fqdn refreshes only its own list item; an unknown one reloads the whole list
            // so the new device appears.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var item = PlacesList.GetPlaceIdControl(cameraDescription.Fqdn);
                if (item != null)
                    item.PlaceIdUpdated();
                else
                    PlacesList.ReloadPlacesList();
            }));
        }

        private void HostLayoutOnViewportClick(object sender, string placeId, bool isSelected)
        {
            // Keeps the list selection matching the viewport selection; deselecting a viewport
            // clears every selection in the list.
            if (isSelected)
                PlacesList.SelectByPlaceId(placeId);
            else
                PlacesList.UnselectAll();
        }

        #endregion

        #region Camera layout

        private void HostLayoutOnPreviewSideButtonClick(object sender, CameraViewport.SideButtons button)
        {
            // An empty cell takes the device selected in the list.
            if (button != CameraViewport.SideButtons.AddCamera)
                return;
            // Takes the first selected list entry. If none is selected, or its content is not a
            // CamlistItem, nothing happens.
            var selected = PlacesList.GetAllItems().FirstOrDefault(item => item.IsSelected)?.Content as CamlistItem;
            if (selected != null)
                HostLayout.CameraViewportOnPlaceIdUpdated(sender, selected.PlaceId);
        }

        private void HostLayoutOnViewportExport(CameraViewport sender, ViolationData violationData)
        {
            // A violation's clip is offered by the clock hour it falls in, the export's own slice.
            if (violationData == null)
            {
                ShowVideoExportWindow(sender.PlaceId);
                return;
            }
            // Truncates to the hour: 13:47 gives the range 13:00 to 14:00.
            var hour = violationData.Timestamp.Date.AddHours(violationData.Timestamp.Hour);
            ShowVideoExportWindow(sender.PlaceId, hour, hour.AddHours(1));
        }

        private void HostLayoutOnFullScreenClick(object sender, bool fullScreen)
        {
            // Full screen collapses every panel around the layout, and leaving it shows them
            // again.
            var visibility = fullScreen ? Visibility.Collapsed : Visibility.Visible;
            PlacesList.Visibility = visibility;
            MainTabs.Visibility = visibility;
            LayoutPanel.Visibility = visibility;
            ArchivePanel.Visibility = visibility;
        }

        private void FillLayoutsList()
        {
            foreach (var size in GridSizes)
            {
                // Cell i sits at row i / size and column i % size (integer division), with each
                // side 100 / size percent. For size 2, cell 3 becomes "50,50,50,50" and cell 1
                // becomes "0,50,50,50". The invariant culture keeps the decimal separator a dot.
                var cells = Enumerable.Range(0, size * size).Select(i => string.Format(CultureInfo.InvariantCulture,
                    "{0},{1},{2},{2}", 100.0 * (i / size) / size, 100.0 * (i % size) / size, 100.0 / size));
                LayoutCombo.Items.Add(new LayoutListItem
                {
                    Text = $"{size} x {size}",
                    LayoutDescription = new LayoutDescription { Name = $"{size} x {size}", Description = string.Join(";", cells) }
                });
            }

            // The divider separating built-in from saved layouts is added only when saved layouts
            // exist.
            if (_layoutsStorage.LayoutDescriptions.Count > 0)
                LayoutCombo.Items.Add(new LayoutListItem { IsDivider = true });
            foreach (var description in _layoutsStorage.LayoutDescriptions)
            {
                var item = new LayoutListItem { Text = description.Name, LayoutDescription = description, IsEditable = true };
                // Only saved layouts get edit and remove handlers; built-in ones have none.
                item.EditClicked += LayoutItemEditClicked;
                item.RemoveClicked += LayoutItemRemoveClicked;
                LayoutCombo.Items.Add(item);
            }
        }

        private void LayoutComboSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The divider has no LayoutDescription, so choosing it changes nothing.
            var description = (e.AddedItems[0] as LayoutListItem)?.LayoutDescription;
            if (description == null)
                return;
            try
            {
                HostLayout.Parse(description.Description);
            }
            catch (Exception ex)
            {
                // A description that Parse rejects is only logged, and no cameras are assigned.
                LoggerCorewrap._LogDebug("Invalid layout {0}: {1}", description.Name, ex.Message);
                return;
            }

            // A saved layout also brings its cameras, one per window in order.
            var viewports = HostLayout.HostCanvas.Children.Cast<CameraViewport>().ToArray();
            // Pairs viewports with saved URIs by position, up to the shorter of the two. With no
            // CameraUris nothing is assigned, and an empty entry leaves its window as Parse made
            // it.
            for (var i = 0; i < viewports.Length && i < (description.CameraUris?.Length ?? 0); i++)
            {
                if (!string.IsNullOrEmpty(description.CameraUris[i]))
                    HostLayout.CameraViewportOnPlaceIdUpdated(viewports[i], description.CameraUris[i]);
            }
        }

        /// <summary>
        /// Editing a saved layout stores in it the cameras now shown.
        /// </summary>
        private void LayoutItemEditClicked(object sender)
        {
            var description = ((LayoutListItem)sender).LayoutDescription;
            if (MessageBox.Show($"Сохранить в раскладку \"{description.Name}\" камеры, показанные сейчас?", "Раскладка",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Captures every viewport's PlaceId in canvas order, the same order
            // LayoutComboSelectionChanged reads them back in. The storage is then flushed at once.
            description.CameraUris = HostLayout.HostCanvas.Children.Cast<CameraViewport>().Select(viewport => viewport.PlaceId).ToArray();
            _layoutsStorage.Flush();
        }

        private void LayoutItemRemoveClicked(object sender)
        {
            var item = (LayoutListItem)sender;
            if (MessageBox.Show($"Удалить раскладку \"{item.Text}\"?", "Раскладка",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            _layoutsStorage.RemoveByName(item.LayoutDescription.Name);
            _layoutsStorage.Flush();
            LayoutCombo.Items.Remove(item);
            // When the last saved layout is gone, the divider is removed too, matching what
            // FillLayoutsList would build.
            if (_layoutsStorage.LayoutDescriptions.Count == 0)
                LayoutCombo.Items.Remove(LayoutCombo.Items.OfType<LayoutListItem>().FirstOrDefault(divider => divider.IsDivider));
        }

        #endregion

        #region Archive navigation

        /// <summary>
        /// The time now shown, local: the latest frame of the layout, or now when nothing plays.
        /// </summary>
        private DateTime ShownTimestamp
        {
            get
            {
                // A value not after 1 January 2000 means nothing is playing, and the current local
                // time is used instead. Otherwise the value is taken as UTC and converted to local
                // time.
                var shown = HostLayout.GetMaxTimestamp();
                return shown > new DateTime(2000, 1, 1) ? DateTime.SpecifyKind(shown, DateTimeKind.Utc).ToLocalTime() : DateTime.Now;
            }
        }

        private void ArchiveSliderTimerTick(object sender, EventArgs e)
        {
            // The slider spans the day shown; it can be moved up to now.
            var shown = ShownTimestamp;
            // Loaded is the earlier of now and the day's end: a past day gets its whole span, and
            // today runs up to the current time.
            ArchiveSlider.Begin = shown.Date;
            ArchiveSlider.End = shown.Date.AddDays(1);
            ArchiveSlider.Loaded = DateTime.Now < ArchiveSlider.End ? DateTime.Now : ArchiveSlider.End;
            ArchiveSlider.CursorTimestamp = shown;
        }

        private void ArchiveSliderCursorChanged(object sender, DateTime timestamp)
        {
            // The slider works in local time, but playback is started with UTC.
            HostLayout.StartArchivePlayback(timestamp.ToUniversalTime());
        }

        private void DatePickerSelectedDateChanged(object sender, DateTime newDate)
        {
            // The chosen day at the time of day shown now, but not later than now.
            var timestamp = newDate.Date + ShownTimestamp.TimeOfDay;
            // Example: the shown time is 18:30 and today is picked at 10:00. That gives today at
            // 18:30, which is later than now, so it is clamped to 10:00.
            if (timestamp > DateTime.Now)
                timestamp = DateTime.Now;
            HostLayout.StartArchivePlayback(timestamp.ToUniversalTime());
        }

        private void LiveButtonClick(object sender, RoutedEventArgs e)
        {
            HostLayout.StartLivePlayback();
        }

        private void PreviousMonthClick(object sender, RoutedEventArgs e) => ShowMonth(-1);

        private void NextMonthClick(object sender, RoutedEventArgs e) => ShowMonth(1);

        private void ShowMonth(int step)
        {
            // Steps from the first of the month, so January with -1 gives December of the year
            // before.
            var month = new DateTime(DatePicker.Year, DatePicker.Month, 1).AddMonths(step);
            DatePicker.Year = month.Year;
            DatePicker.Month = month.Month;
            UpdateMonthText();
        }

        private void UpdateMonthText()
        {
            MonthText.Text = new DateTime(DatePicker.Year, DatePicker.Month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        }

        #endregion

        private void MainTabsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selectors inside the tabs raise this event too.
            if (!Equals(e.Source, MainTabs))
                return;
            var isViolationsShown = Equals(MainTabs.SelectedItem, ViolationsTab);
            // Returns when the visible panel already matches the tab, so reselecting a tab does
            // not stop or resume streams a second time.
            if (isViolationsShown == (ViolationsControlInstance.Visibility == Visibility.Visible))
                return;

            VideoPage.Visibility = isViolationsShown ? Visibility.Collapsed : Visibility.Visible;
            ViolationsControlInstance.Visibility = isViolationsShown ? Visibility.Visible : Visibility.Collapsed;
            // Only one set of streams plays at a time.
            if (isViolationsShown)
            {
                // Layout streams stop while violations are shown; ResumeAllStreams brings them
                // back when the video tab returns.
                HostLayout.StopAllStreamsWithResume();
            }
            else
            {
                ViolationsControlInstance.StopPlayback();
                HostLayout.ResumeAllStreams();
            }
        }
    }
}
