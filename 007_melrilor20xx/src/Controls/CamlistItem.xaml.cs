/*
 * Shows one camera or video module as a list row, and rebuilds the whole row each time PlaceId is
 * assigned. PlaceIdUpdated looks up the device description through StreamsWrapper and, for RTSP
 * cameras, hides every module-only part and returns early. For every other device type it fills in
 * the power, recording, broadcast and error indicators. The record, export and remove links act on
 * the same PlaceId. For RTSP cameras, double-clicking the title opens an inline editor; Return or
 * the OK button saves the new name through StreamsWrapper, and Escape discards it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DordaVio.RecordSwitch;
using DordaVio.StreamsWrapper;
using melrilor20xx.Controls.Common;

namespace melrilor20xx.Controls
{
    /// <summary>
    /// Логика взаимодействия для CamlistItem.xaml
    /// </summary>
    public partial class CamlistItem
    {
        /// <summary>
        /// Backing field for PlaceId; assign through the property so that every change also
        /// refreshes the row.
        /// </summary>
        private string _placeId;
        public CameraDescription.DeviceType PlaceType { get; set; }

        public bool IsOffline { get; set; }

        public bool IsRecorded { get; set; }
        public delegate void DlgOnCameraRemoved(CamlistItem sender);
        /// <summary>
        /// A public delegate field rather than an event, so owners can also overwrite or clear it;
        /// it is invoked only after the user confirms removal.
        /// </summary>
        public DlgOnCameraRemoved OnCameraRemoved;

        /// <summary>
        /// Reads the displayed title, so after a rename in OkPressed it returns the edited text,
        /// not the name from the description.
        /// </summary>
        public string PlaceName => TitleText.Text;
        public string PlaceId
        {
            get => _placeId;
            // The setter refreshes even when the value is unchanged, so assigning the same id
            // again is enough to re-read the device state.
            set
            {
                _placeId = value;
                PlaceIdUpdated();
            }
        }

        public static TimeSpan RtspProbePeriod = TimeSpan.FromSeconds(30);

        public CamlistItem()
        {
            InitializeComponent();
            // The link disables itself on click and is enabled again only by the next
            // PlaceIdUpdated, which blocks repeat toggles until the state is refreshed.
            RecordLink.LinkLabelClicked += (senderLabel =>
            {
                ((LinkLabel)senderLabel).IsEnabled = false;
                SwitchHelper.InvertRecordingStateAsync(PlaceId);
            });
            ExportLink.LinkLabelClicked += (senderLabel =>
            {
                MainWindow.Instance.ShowVideoExportWindow(PlaceId);
            });
            RemoveLink.LinkLabelClicked += RemoveCameraClicked;
        }

        void RemoveCameraClicked(object sender)
        {
            var confirmation = MessageBox.Show(@"Вы действительно хотите удалить RTSP камеру " + TitleText.Text + "?",
                @"Удаление камеры", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Only a Yes answer goes on; No leaves the camera and the row untouched.
            if (confirmation == MessageBoxResult.No)
                return;

            StreamsWrapper.Instance().RemoveCamera(PlaceId);

            // Raised after the camera has been removed from StreamsWrapper, so the owner can drop
            // this row.
            OnCameraRemoved?.Invoke(this);
        }

        private void Camlist_item_OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        public bool IsEditMode()
        {
            // Edit mode is defined only by whether the inline editor is visible; there is no
            // separate flag.
            return TitleEditBlock.Visibility == Visibility.Visible;
        }

        public void PlaceIdUpdated()
        {
            // The host layout is told about the place before the lookup, so it runs even when the
            // lookup returns null and the row keeps its previous values.
            MainWindow.Instance.HostLayout.UpdatePlace(PlaceId);

            var pid = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(PlaceId);
            if (pid == null) return;
            PlaceType = pid.CameraType;
            // Only RTSP cameras can be removed from this row.
            RemoveLink.Visibility = PlaceType == CameraDescription.DeviceType.Rtsp ? Visibility.Visible : Visibility.Collapsed;
            
            var name = pid.GetFormattedName();
            var errors = pid.ErrorMessages;
            var ip = pid.IpAddress;

            TitleText.Text = name;
            // Only names longer than 25 characters get a tooltip; for example, a 30-character name
            // shows its full text on hover.
            if (name.Length > 25)
                TitleText.ToolTip = name;
            PlaceIp.Text = ip;

            if (PlaceType == CameraDescription.DeviceType.Rtsp) // IP camera
            {
                // Collapses title columns 2 to 4 to zero width; the module branch restores them to
                // 20, so a row can switch device types and lay out correctly.
                TitleGrid.ColumnDefinitions[2].Width = new GridLength(0);
                TitleGrid.ColumnDefinitions[3].Width = new GridLength(0);
                TitleGrid.ColumnDefinitions[4].Width = new GridLength(0);
                PakMode.Visibility = Visibility.Collapsed;
                FreeSpace.Visibility = Visibility.Collapsed;
                ArchiveFrom.Visibility = Visibility.Collapsed;
                RecordBlock.Visibility = Visibility.Collapsed;
                AutoRecordMode.Visibility = Visibility.Collapsed;
                BroadcastMode.Visibility = Visibility.Collapsed;
                ExportLink.Visibility = Visibility.Collapsed;
                ErrorsBlock.Visibility = Visibility.Collapsed;

                var isOffline = pid.IsOffline;
                var offlineString = isOffline ? @"Камера выключена" : @"Камера включена";
                var isAuthSuccess = pid.IsRtspAuthSuccess;
                OfflineLed.ToolTip = offlineString;
                // Offline gives red, online with RTSP authentication success gives green, and
                // online with failed authentication gives yellow.
                OfflineLed.Color = isOffline ? new SolidColorBrush(Color.FromRgb(238, 17, 17)) : isAuthSuccess ? new SolidColorBrush(Color.FromRgb(0, 163, 0)) : Brushes.Yellow;

                RecordLed.Visibility = Visibility.Collapsed;
                BroadcastLed.Visibility = Visibility.Collapsed;
                ErrorLed.Visibility = Visibility.Collapsed;
                // Returns early, so RTSP cameras skip all the recording, broadcast and error state
                // below.
                return;
            }
            else // videomodules
            {
                TitleGrid.ColumnDefinitions[2].Width = new GridLength(20);
                TitleGrid.ColumnDefinitions[3].Width = new GridLength(20);
                TitleGrid.ColumnDefinitions[4].Width = new GridLength(20);
                PakMode.Visibility = Visibility.Visible;
                RecordBlock.Visibility = Visibility.Visible;
                RecordLed.Visibility = Visibility.Visible;
                BroadcastLed.Visibility = Visibility.Visible;
                ErrorLed.Visibility = Visibility.Visible;
            }

            IsOffline = pid.IsOffline;
            var pakModeString = IsOffline ? @"ПАК выключен" : @"ПАК включен";
            if (PlaceType == CameraDescription.DeviceType.Ip)
                pakModeString = pakModeString.Replace("ПАК", "IP ПАК");
            PakMode.Text = pakModeString;

            var recordMode = pid.IsRecorded;
            // Counts as "manual recording" only for Manual on a module that is online.
            IsRecorded = recordMode == CameraDescription.RecordMode.Manual && !IsOffline;
            // For PPE objects the light is green only when manual recording is on. For other
            // modules, any mode except None on an online module counts as recording
            // correctly.
            var correctlyRecorded = pid.IsPpeObject ? IsRecorded : recordMode != CameraDescription.RecordMode.None && !IsOffline;
            var recordString = IsRecorded ? @"Запись вручную запущена" : @"Запись вручную не запущена";
            var isBroadcasting = pid.IsBroadcasted && !IsOffline;
            var broadcastString = isBroadcasting ? @"Идёт трансляция" : @"Трансляции нет";

            RecordMode.Text = recordString;
            RecordLink.Text = IsRecorded ? @" (остановить)" : @" (начать)";
            RecordLink.IsEnabled = true;
            // An offline module gets no start or stop link.
            RecordLink.Visibility = IsOffline ? Visibility.Collapsed : Visibility.Visible;

            // Auto mode is reported for the Auto state, and only while online.
            var isAutoMode = recordMode == CameraDescription.RecordMode.Auto && !IsOffline;
            AutoRecordMode.Visibility = isAutoMode ? Visibility.Visible : Visibility.Collapsed;
            
            if (PlaceType == CameraDescription.DeviceType.Usb)
            {
                BroadcastMode.Text = broadcastString;
                BroadcastMode.Visibility = Visibility.Visible;
            }

            if (PlaceType == CameraDescription.DeviceType.Ip)
            {
                // The cast truncates the percentage, so 57.9 shows as 57.
                FreeSpace.Text = $@"Места на SD карте: {(int) pid.DiskFreeSpacePercent}%";
                FreeSpace.Visibility = Visibility.Visible;
                var oldest = pid.OldestTimestamp;
                // Timestamps at or before the fixed cutoff, including a default DateTime, count as
                // no archive and leave ArchiveFrom unchanged; a later value is shown as day.month
                // hour:minute with no year, for example 05.03 09:07.
                if (oldest>new DateTime(2017, 1, 1))
                {
                    ArchiveFrom.Text = $@"Архив хранится с {oldest.Day:D2}.{oldest.Month:D2} {oldest.Hour:D2}:{oldest.Minute:D2}";
                    ArchiveFrom.Visibility = Visibility.Visible;
                }
            }
                
            ExportLink.Visibility = IsOffline ? Visibility.Collapsed : Visibility.Visible;

            ErrorsBlock.Visibility = errors.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (errors.Length>0)
            {
                // The list is rebuilt on every refresh, so it is cleared first to avoid duplicate
                // entries.
                ErrorsList.Children.Clear();
                foreach (var error in errors)
                {
                    var tb = new TextBlock()
                    {
                        FontSize = 12,
                        Text = error,
                        Foreground = Brushes.Snow,
                        TextWrapping = TextWrapping.Wrap
                    };
                    ErrorsList.Children.Add(tb);
                }
            }

            var isMonAccessible = pid.IsMonitoringAccessible;
            if (!isMonAccessible)
                LoggerLib.LoggerCorewrap._Log($@"Monitoring unavailable for {pid.Fqdn}: mon ts: {pid.LastMonitored}, adv ts: {pid.LastModifyed}");

            OfflineLed.ToolTip = pakModeString;
            // Offline gives red; online with no auth failure and accessible monitoring gives
            // green; any other online state gives yellow.
            OfflineLed.Color = IsOffline ? new SolidColorBrush(Color.FromRgb(238, 17, 17)) :
                                !pid.IsAuthFailed && isMonAccessible ? new SolidColorBrush(Color.FromRgb(0, 163, 0)) : Brushes.Yellow;
            
            RecordLed.ToolTip = recordString;
            // Uses correctlyRecorded rather than IsRecorded, so an online non-PPE module in Auto
            // mode shows green while the text says manual recording is not running.
            RecordLed.Color = correctlyRecorded ? new SolidColorBrush(Color.FromRgb(0, 163, 0)) : new SolidColorBrush(Color.FromRgb(238, 17, 17));

            BroadcastLed.ToolTip = broadcastString;
            BroadcastLed.Color = isBroadcasting ? new SolidColorBrush(Color.FromRgb(0, 163, 0)) : new SolidColorBrush(Color.FromRgb(238, 17, 17));
            
            ErrorLed.ToolTip = (errors.Length == 0) ? @"Нет ошибок" : @"Есть ошибки";
            // Green only when the error list is empty.
            ErrorLed.Color = (errors.Length == 0) ? new SolidColorBrush(Color.FromRgb(0, 163, 0)) : new SolidColorBrush(Color.FromRgb(238, 17, 17));
        }

        private void TitleText_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click starts editing, and only RTSP camera names can be edited.
            if (e.ClickCount != 2) return;
            
            if (PlaceType != CameraDescription.DeviceType.Rtsp)
                return;

            // The editor opens only when it is hidden, so another double-click does not overwrite
            // text already being typed.
            if (TitleEditBlock.Visibility == Visibility.Hidden)
            {
                TitleText.Visibility = Visibility.Hidden;
                TitleEditBlock.Visibility = Visibility.Visible;
                Panel.SetZIndex(TitleEditBlock, 1000);
                TitleTextEdit.Text = TitleText.Text;
                TitleTextEdit.Focus();
                // Puts the caret at the end of the name with nothing selected.
                TitleTextEdit.SelectionStart = TitleTextEdit.Text.Length;
                TitleTextEdit.SelectionLength = 0;
            }
        }

        private void OkPressed()
        {
            // The text is copied as is, with no check, so an empty name is shown and passed to
            // RenameCamera.
            TitleText.Text = TitleTextEdit.Text;
            TitleEditBlock.Visibility = Visibility.Hidden;
            TitleText.Visibility = Visibility.Visible;

            StreamsWrapper.Instance().RenameCamera(PlaceId, TitleText.Text);
        }
        
        /// <summary>
        /// Hides the editor without touching TitleText, which discards the edit; the editor text is
        /// replaced the next time it opens.
        /// </summary>
        public void CancelPressed()
        {
            TitleEditBlock.Visibility = Visibility.Hidden;
            TitleText.Visibility = Visibility.Visible;
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            OkPressed();
        }

        private void TitleTextEdit_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Return saves and Escape cancels; other keys reach the text box as usual.
            if (e.Key == Key.Return)
            {
                OkPressed();
            }
            if (e.Key == Key.Escape)
            {
                CancelPressed();
            }
        }

        private void TitleTextEdit_OnLostFocus(object sender, RoutedEventArgs e)
        {
        }
    }
}
