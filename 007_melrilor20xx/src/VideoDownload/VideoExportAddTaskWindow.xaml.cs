/*
 * Three-tab wizard for exporting recorded video: pick a period, pick cameras, then watch progress.
 * On load it fills the camera list, sets default dates and subscribes to the export worker's
 * progress and info-file events, which arrive off the UI thread and are marshalled through the
 * Dispatcher. Pressing Export writes start info and adds a task through the worker's task base;
 * the worker then reports progress and done/fail text back here. Cancelling deletes the pending
 * ".task" files, and the events are unsubscribed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DordaVio.ArchiveCrawler;
using DordaVio.StreamsWrapper;
using melrilor20xx.Controls.Common;
using melrilor20xx.Controls.Navigation;
using LanguageLib;
using MahApps.Metro.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace melrilor20xx.VideoDownload
{
    /// <summary>
    /// Логика взаимодействия для VideoExportAddTaskWindow.xaml
    /// </summary>
    public partial class VideoExportAddTaskWindow
    {
        readonly ExportsWorker _exportsWorker;

        /// <summary>
        /// Folder of the latest export as reported by the worker's info-file event; needed to write
        /// done or cancel batch info.
        /// </summary>
        private string _lastExportFolder;

        public string SelectedPlaceId { get; set; }

        public DateTime? InitialFromTimestamp { get; set; }

        public DateTime? InitialToTimestamp { get; set; }

        public VideoExportAddTaskWindow(ExportsWorker exportsWorker)
        {
            _exportsWorker = exportsWorker;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            InitializeComponent();

            Icon = new BitmapImage(new Uri("pack://application:,,,/melrilor2025;component/favicon2015.ico", UriKind.Absolute));
        }

        /// <summary>
        /// Translation runs first so the texts set afterwards are not overwritten.
        /// </summary>
        private void VideoExportAddTaskWindowLoaded(object sender, RoutedEventArgs e)
        {
            LanguageWpf.ProcessControl(this);

            UpdatePakList();

            CalendarFrom.OnSelectionChanged += CalendarFromSelectionChanged;
            CalendarTo.OnSelectionChanged += CalendarToSelectionChanged;

            var lastArchiveDate = ArchiveCrawler.Instance().GetLastArchiveTimestamp().Date;
            // An archive date from before this year's first of January is treated as stale, and
            // today is used instead.
            if (lastArchiveDate < new DateTime(DateTime.Now.Year, 1, 1))
            {
                lastArchiveDate = DateTime.Now.Date;
            }

            // With no initial period given, the default is 08:00 to 17:00 of that day; if only one
            // bound is given, the other calendar keeps its current value.
            if (!InitialFromTimestamp.HasValue && !InitialToTimestamp.HasValue)
            {
                CalendarFrom.SelectedDateTime = lastArchiveDate + TimeSpan.FromHours(8);
                CalendarTo.SelectedDateTime = lastArchiveDate + TimeSpan.FromHours(17);
            }
            else
            {
                if (InitialFromTimestamp.HasValue)
                {
                    CalendarFrom.SelectedDateTime = InitialFromTimestamp.Value;
                }

                if (InitialToTimestamp.HasValue)
                {
                    CalendarTo.SelectedDateTime = InitialToTimestamp.Value;
                }
            }

            _exportsWorker.OnInfoFileUpdated += ExportsWorkerOnInfoFileUpdated;
            _exportsWorker.OnProgressUpdated += ExportsWorkerOnOnProgressUpdated;

            // Pending ".task" files mean an export is already running, so the window opens on the
            // last (progress) tab and asks the worker to refresh its logs.
            if (Directory.EnumerateFiles(_exportsWorker.GetExportsTaskbase.GetStorageFolder(), "*.task").Any())
            {
                MainTab.SelectedIndex = MainTab.Items.Count - 1;
                _exportsWorker.ForceUpdateLogs();
            }

            // Cleared after loading, when CenterOwner has already placed the window, so the window
            // is no longer tied to its owner.
            Owner = null;
        }

        /// <summary>
        /// A progress within 1 of 100 (e.g. 99.4) counts as finished: the Cancel button turns into
        /// Close, and its Tag records the state for CancelClick.
        /// </summary>
        private void ExportsWorkerOnOnProgressUpdated(double progress)
        {
            Dispatcher.Invoke(() => {
                ProgressInfo.Value = progress;
                bool progressIs100 = Math.Abs(progress - 100) < 1;
                CancelButton.Tag = progressIs100;
                var oldContent = CancelButton.Content;
                CancelButton.Content = progressIs100 ? "Закрыть" : "Отмена";
                // Done info is written only when the button changes to Close, only once per
                // export, and only if an export folder is known.
                if(oldContent != CancelButton.Content && progressIs100 && !string.IsNullOrEmpty(_lastExportFolder) && !_taskDoneWasWrote)
                {
                    _taskDoneWasWrote = true;
                    _exportsWorker.WriteDoneBatchInfo(_lastExportFolder);
                }
            });
        }

        private void ExportsWorkerOnInfoFileUpdated(bool failInfo, string fileContent, string storageFolder)
        {
            Dispatcher.Invoke(() => {
                _lastExportFolder = storageFolder;

                if (failInfo)
                {
                    FailTextBox.Text = fileContent;
                }
                else
                {
                    DoneTextBox.Text = fileContent;
                }
            });
        }

        /// <summary>
        /// Detaching here stops the worker from calling into a closed window and from holding a
        /// reference to it.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            _exportsWorker.OnInfoFileUpdated -= ExportsWorkerOnInfoFileUpdated;
            _exportsWorker.OnProgressUpdated -= ExportsWorkerOnOnProgressUpdated;

            base.OnClosing(e);
        }

        /// <summary>
        /// Moves the other calendar to the same date while keeping its time, so the period always
        /// stays within one day: if From was day A 08:00 and To is set to day B 17:00, From becomes
        /// day B 08:00.
        /// </summary>
        private void CalendarToSelectionChanged(object sender, DateTime timestamp)
        {
            CalendarFrom.SelectedDateTime = timestamp.Date + CalendarFrom.SelectedDateTime.TimeOfDay;
            UpdatePeriodInfo();
        }

        private void CalendarFromSelectionChanged(object sender, DateTime timestamp)
        {
            CalendarTo.SelectedDateTime = timestamp.Date + CalendarTo.SelectedDateTime.TimeOfDay;
            UpdatePeriodInfo();
        }

        /// <summary>
        /// An empty or reversed period (From at or after To) disables the Next button.
        /// </summary>
        private void UpdatePeriodInfo()
        {
            if (CalendarFrom.SelectedDateTime >= CalendarTo.SelectedDateTime)
            {
                Next2Button.IsEnabled = false;
                PeriodInfoText.Text = @"Выбран некорректный период времени";
            }
            else
            {
                Next2Button.IsEnabled = true;
                PeriodInfoText.Text = "Выбран период:\n" + CalendarFrom.SelectedDateTime.ToLongDateString() +
                ", с " + CalendarFrom.SelectedDateTime.ToShortTimeString() + " до " + CalendarTo.SelectedDateTime.ToShortTimeString();
            }
        }

        /// <summary>
        /// Builds the checkable camera list sorted by name (ordinal), skipping RTSP cameras.
        /// Offline cameras and cameras with failed authorization stay visible with a suffix but are
        /// disabled and never pre-checked; only the camera matching SelectedPlaceId is pre-checked.
        /// Each item's IsChecked changes keep the Export button in sync.
        /// </summary>
        private void UpdatePakList()
        {
            var items = DordaVio.StreamsWrapper.StreamsWrapper.Instance().EnumerateFqdn().Select((placeId) =>
                new Tuple<string, string>(DordaVio.StreamsWrapper.StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId).GetName(false), placeId)
            ).ToList();

            items.Sort((tuple, tuple1) => String.Compare(tuple.Item1, tuple1.Item1, StringComparison.Ordinal));

            foreach (var camera in items)
            {
                var camDesc = DordaVio.StreamsWrapper.StreamsWrapper.Instance().GetCameraDescriptionByFqdn(camera.Item2);
                if(camDesc.CameraType == CameraDescription.DeviceType.Rtsp)
                {
                    continue;
                }
                var authFailedText = "";
                if (camDesc.IsOffline)
                {
                    authFailedText = " (отключен)";
                }
                else if (camDesc.IsAuthFailed)
                {
                    authFailedText = " (ошибка авторизации)";
                }
                var isEnabled = !camDesc.IsOffline && !camDesc.IsAuthFailed;
                var listItem = new Controls.Common.CheckedListItem<string>()
                {
                    Item = camDesc.GetFormattedName(false) + ", IP: " + camDesc.IpAddress + authFailedText,
                    Tag = camera.Item2,
                    IsEnabled = isEnabled,
                    IsChecked = camera.Item2 == SelectedPlaceId & isEnabled
                };
                listItem.PropertyChanged += PakItemPropertyChanged;
                PakList.CheckList.Items.Add(listItem);
            }
            UpdateExportButtonState();
        }

        void PakItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsChecked")
            {
                UpdateExportButtonState();
            }
        }
        /// <summary>
        /// Export is enabled only while at least one item is checked.
        /// </summary>
        void UpdateExportButtonState()
        {
            bool anyChecked = PakList.CheckList.Items.Cast<CheckedListItem<string>>().Any((result) => result.IsChecked);
            ExportButton.IsEnabled = anyChecked;
        }

        /// <summary>
        /// Returns an empty string when the dialog is cancelled, which ExportClick treats as abort.
        /// </summary>
        private string BrowseFolder()
        {
            using (var fileDialog = new CommonOpenFileDialog() {
                IsFolderPicker = true,
                EnsureFileExists = true,
                Multiselect = false,
                EnsureValidNames = true,
                EnsurePathExists = true
                })
            {
                if (fileDialog.ShowDialog(this) == CommonFileDialogResult.Ok)
                {
                    return fileDialog.FileName;
                }
            }
            return "";
        }


        /// <summary>
        /// Disabled (offline or auth-failed) cameras are left unchecked.
        /// </summary>
        private void SelectAllClick(object sender, RoutedEventArgs e)
        {
            foreach (CheckedListItem<string> result in PakList.CheckList.Items)
                if (result.IsEnabled)
                    result.IsChecked = true;
        }

        private void DeselectAllClick(object sender, RoutedEventArgs e)
        {
            foreach (CheckedListItem<string> result in PakList.CheckList.Items)
                result.IsChecked = false;
        }

        /// <summary>
        /// For each checked and enabled camera it records (place id, first stream, second stream),
        /// using "" for missing streams, so a camera with one stream gives (id, s0, ""). Start info
        /// is written before the task is added, and the done flag is reset so the finishing
        /// progress event can write done info.
        /// </summary>
        private void ExportClick(object sender, RoutedEventArgs e)
        {
            var folder = BrowseFolder();
            if (folder == "")
                return;

            var fromTimestamp = CalendarFrom.SelectedDateTime;
            var toTimestamp = CalendarTo.SelectedDateTime;
            var cameras = new List<Tuple<string, string, string>>();

            ProgressInfo.Value = 0;
            _taskDoneWasWrote = false;

            foreach (CheckedListItem<string> camera in PakList.CheckList.Items)
            {
                if (!camera.IsChecked)
                    continue;
                if (!camera.IsEnabled)
                    continue;
                var placeId = camera.Tag.ToString();
                var streams = DordaVio.StreamsWrapper.StreamsWrapper.Instance().EnumerateStreams(placeId);

                var firstStream = "";
                var secondStream = "";
                if (streams.Length > 0)
                {
                    firstStream = streams[0];
                }

                if (streams.Length > 1)
                {
                    secondStream = streams[1];
                }

                cameras.Add(
                    new Tuple<string, string, string>(placeId, firstStream, secondStream)
                );
            }
            
            _exportsWorker.WriteStartTaskInfo(folder, fromTimestamp, toTimestamp);
            _exportsWorker.GetExportsTaskbase.AddTask(fromTimestamp, toTimestamp, cameras.ToArray(), folder);

            MainTab.SelectedIndex += 1;
        }

        private void Next2Click(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedIndex += 1;
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            MainTab.SelectedIndex -= 1;
        }

        /// <summary>
        /// Starts as true so that progress reaching 100 for an export not started in this window
        /// writes no done info.
        /// </summary>
        private bool _taskDoneWasWrote = true;

        /// <summary>
        /// While the export is unfinished (Tag null or false), the button cancels: it deletes every
        /// pending ".task" file after confirmation. If any file cannot be deleted, an error is
        /// shown and no cancel info is written. Once progress has reached 100 the button just
        /// closes the window.
        /// </summary>
        private void CancelClick(object sender, RoutedEventArgs e)
        {
            if (CancelButton.Tag == null || (bool)CancelButton.Tag == false)
            {
                var tasks = Directory.EnumerateFiles(_exportsWorker.GetExportsTaskbase.GetStorageFolder(), "*.task").ToArray();
                if (!tasks.Any())
                    return;

                if (MessageBox.Show(@"Вы уверены, что хотите прервать экспорт видеозаписей?", @"Запрос подтверждения", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;

                var allDeleted = true;
                foreach (var fileInfo in tasks)
                {
                    try
                    {
                        File.Delete(fileInfo);
                    }
                    catch
                    {
                        allDeleted = false;
                    }
                }

                if (!allDeleted)
                {
                    MessageBox.Show(@"Не удалось прервать экспорт: часть заданий занята.", @"Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (!string.IsNullOrEmpty(_lastExportFolder))
                {
                    _exportsWorker.WriteCancelBatchInfo(_lastExportFolder);
                }
                return;
            }

            Close();
        }

        /// <summary>
        /// Sets the title per tab; the camera tab also shows the chosen period and scrolls to the
        /// first checked camera, and the result tab repeats the period above the progress bar.
        /// </summary>
        private void MainTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MainTab.SelectedIndex == 0)
            {
                Title = @"ЭКСПОРТ ВИДЕО - ВЫБОР ПЕРИОДА";
            }
            else if (MainTab.SelectedIndex == 1)
            {
                Title = LanguageCorewrap.TR(@"ЭКСПОРТ ВИДЕО - ВЫБОР АУДИТОРИЙ");
                Page2InfoTitle.Text = @"Экспорт видео за период: "
                    + CalendarFrom.SelectedDateTime.ToLongDateString()
                    + @", "
                    + CalendarFrom.SelectedDateTime.ToShortTimeString() + @" - " + CalendarTo.SelectedDateTime.ToShortTimeString();

                foreach (CheckedListItem<string> camera in PakList.CheckList.Items)
                {
                    if (!camera.IsChecked)
                        continue;
                    // Прокручиваем к первой выбранной аудитории
                    PakList.CheckList.ScrollIntoView(camera);
                    break;
                }
            }
            else if (MainTab.SelectedIndex == 2)
            {
                Title = @"ЭКСПОРТ ВИДЕО - РЕЗУЛЬТАТ";
                ProgressTitle.Text = @"Экспорт видео за период: " + CalendarFrom.SelectedDateTime.ToLongDateString() + ", "
                                     + CalendarFrom.SelectedDateTime.ToShortTimeString() + @" - " + CalendarTo.SelectedDateTime.ToShortTimeString();
            }
        }
    }
}
