/*
 * Shows one ViolationData as a card and drives the actions a user can take on it. Assigning
 * ViolationData fills the controls, and it also decides which action blocks and links are visible
 * from the record's Id, ResolveState and camera type. Clicks on links go out through the public
 * delegate fields, and each handler raises Clicked before its own delegate. The proceed panel
 * collects a resolution and a note and sends them with SyncClient.UpdateViolation, then asks the
 * shared sync object to resynchronize. The PPE-resolve and return-to-PPE actions first check the
 * shared authentication handle.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DordaVio.StreamsWrapper;
using melrilor20xx.Controls.Common;
using melrilor20xx.Violations.Model;
using Newtonsoft.Json.Linq;

namespace melrilor20xx.Violations
{
    /// <summary>
    /// Interaction logic for ViolationView.xaml
    /// </summary>
    // ReSharper disable once UnusedType.Global
    public partial class ViolationView
    {
        /// <summary>
        /// Delegate fields, not events, so the host assigns a single handler and any handler left
        /// unset is skipped by a null check.
        /// </summary>
        public delegate void DlgSearchLinkClicked(object sender, string text);

        public delegate void DlgPlaybackClicked(
            object sender,
            string placeId,
            int cameraIndex,
            DateTime timestamp);

        public delegate void DlgEditClicked(object sender);

        public delegate void DlgClicked(object sender);

        public DlgSearchLinkClicked SearchLinkClicked;
        public DlgPlaybackClicked PlaybackClicked;
        public DlgEditClicked EditClicked;
        public DlgClicked Clicked;
        private ViolationData _violationData;

        /// <summary>
        /// The setter re-runs ParseViolationData on each assignment and shows any exception in a
        /// message box instead of letting it escape, so a bad record still leaves the card on
        /// screen.
        /// </summary>
        public ViolationData ViolationData
        {
            get => _violationData;
            set
            {
                _violationData = value;
                try
                {
                    ParseViolationData();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message + e.StackTrace, "Временный MessageBox с информацией об ошибке парсинга нарушения");
                }
            }
        }

        public ViolationView(ViolationData violationData)
        {
            InitializeComponent();

            // A null record skips parsing, so the card keeps its XAML defaults until the property
            // is set.
            if (violationData != null)
                ViolationData = violationData;

            // Collapsed after parsing, so the card always opens with the action links showing
            // rather than the proceed form.
            ProceedPanel.Visibility = Visibility.Collapsed;

            Focusable = true;
        }

        /// <summary>
        /// Copies the record into the controls and then sets visibility in steps whose order
        /// matters: later steps override earlier ones, and FormatActionsPanel must run last so that
        /// it sees the final link visibility.
        /// </summary>
        private void ParseViolationData()
        {
            IsOvz.Visibility = ViolationData.IsOvz
                ? Visibility.Visible
                : Visibility.Collapsed;

            TimestampText.Text = ViolationData.TimestampText;
            ReasonText.Text = ViolationData.ReasonText;
            ObjectText.Text = ViolationData.ObjectText;

            PlaceName.Text = ViolationData.PlaceName;

            ViolationText.Text = ViolationData.ViolationText;

            // This Id-based visibility is a first pass; for server records (Id > 0) the else
            // branch below replaces it according to ResolveState.
            ReturnToPpeBlock.Visibility = ViolationData.Id < 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            HandleBlock.Visibility = ViolationData.Id < 0
                ? Visibility.Collapsed
                : Visibility.Visible;

            EditLabel.Visibility = ViolationData.Id >= 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            // The edit link is shown and active only for records with a negative Id.
            EditLabel.IsInactive = ViolationData.Id >= 0;

            // Playback needs a known host for the stream; when no host is found, or the camera is
            // RTSP, the playback link is made inactive.
            var place = StreamsWrapper.Instance().GetFqdnByStreamId(ViolationData.StreamId);
            var cam = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(place);
            CameraDescription.DeviceType type = CameraDescription.DeviceType.None;
            if (cam != null)
            {
                type = cam.CameraType;
            }

            PlaybackLabel.IsInactive = string.IsNullOrEmpty(place) ||
                                       type == CameraDescription.DeviceType.Rtsp;

            // Id 0 also takes this branch, although the Id-based visibility above treated it as a
            // server record.
            if (ViolationData.Id <= 0) // Запись заполнена локально и не была отправлена на сервер
            {
                OriginStatusText.Text = "Локальное";
                PpeResolveNote.Visibility = Visibility.Collapsed;
                OivResolveNote.Visibility = Visibility.Collapsed;
                // Hidden, not Collapsed, so the marker keeps its space and the layout of local and
                // server cards lines up.
                MustBeHandledWarn.Visibility = Visibility.Hidden;
            }
            else
            {
                // Restores the radio button that matches the stored resolution, so a reopened
                // proceed panel shows the current choice.
                CheckRadioButtonResolution(ViolationData.Resolution);
                OriginStatusText.Text = "С сайта, " + ((ViolationData.ResolveState == ViolationResolveState.New)
                    ? "отработка в ППЭ"
                    : ViolationData.ResolveState == ViolationResolveState.ResolvedPpe
                        ? "проверка отработки"
                        : "отработка проверена");
                MustBeHandledWarn.Visibility = Visibility.Visible;
                MustBeHandledWarn.Fill = (ViolationData.ResolveState == ViolationResolveState.New
                    ? Brushes.OrangeRed
                    : Brushes.LawnGreen);

                // Return-to-PPE is offered only after the PPE has resolved the record, and the
                // handle block only while it is New.
                ReturnToPpeBlock.Visibility = ViolationData.ResolveState == ViolationResolveState.ResolvedPpe
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                HandleBlock.Visibility = ViolationData.ResolveState == ViolationResolveState.New
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                if (ViolationData.OivResolvedAt != null) // Есть записи об отработке
                {
                    OivResolveNote.Visibility = Visibility.Visible;
                    // The timestamp prints as day.month hour:minute with two digits each, so 7
                    // March 09:05 shows as "07.03 09:05".
                    OivResolveNote.Text =
                        $"{ViolationData.OivResolvedAt.Value.Day:D2}.{ViolationData.OivResolvedAt.Value.Month:D2} {ViolationData.OivResolvedAt.Value.Hour:D2}:{ViolationData.OivResolvedAt.Value.Minute:D2} Отработку проверил <{ViolationData.OivResolver ?? ".."}>: {ViolationData.OivResolverNote ?? "<Принято без комментариев>"}";
                }
                else
                {
                    OivResolveNote.Visibility = Visibility.Collapsed;
                }

                if (ViolationData.PpeResolvedAt != null) // Есть записи об отработке
                {
                    PpeResolveNote.Visibility = Visibility.Visible;
                    PpeResolveNote.Text =
                        $"{ViolationData.PpeResolvedAt.Value.Day:D2}.{ViolationData.PpeResolvedAt.Value.Month:D2} {ViolationData.PpeResolvedAt.Value.Hour:D2}:{ViolationData.PpeResolvedAt.Value.Minute:D2} Отработал в ППЭ <{ViolationData.PpeResolver ?? ".."}>: {ViolationData.PpeResolverNote ?? "<Принято без комментариев>"}";
                    // Italic marks a record whose PPE note is null.
                    PpeResolveNote.FontStyle = ViolationData.PpeResolverNote == null
                        ? FontStyles.Italic
                        : FontStyles.Normal;
                }
                else
                {
                    PpeResolveNote.Visibility = Visibility.Collapsed;
                }
            }

            // RTSP cameras get no site or place links, and playback is disabled for them above.
            if (type == CameraDescription.DeviceType.Rtsp)
            {
                ObjectText.Visibility = Visibility.Collapsed;
                ObjectTextDiv.Visibility = Visibility.Collapsed;
                PlaceName.Visibility = Visibility.Collapsed;
            }

            // Runs after every link visibility above has been set, because it hides separators
            // based on which links are visible.
            FormatActionsPanel();

            // The Fixed resolution can be chosen only for these reason codes or for any code
            // starting with "ft_".
            string[] allowedReasonsFixed = {"camera", "storing", "processing", "extraneous", "other"};
            FixedRadioButton.IsEnabled = allowedReasonsFixed.Contains(ViolationData.Reason) ||
                                         ViolationData.Reason.StartsWith("ft_");
        }

        private void OnSearchLinkClicked(object sender)
        {
            Clicked?.Invoke(this);

            var caller = (LinkLabel)sender;
            var text = caller.Text;
            if (SearchLinkClicked != null)
            {
                // The timestamp link searches by date only: the first two space-separated words
                // are kept and stray punctuation is trimmed, so "June 5, 10:15:00 AM" searches for
                // "June 5" and "5 июня, 10:15:00" for "5 июня".
                if (Equals(caller, TimestampText))
                {
                    var split = TimestampText.Text.Split(' ');
                    text = (split[0] + " " + split[1]).Trim(',', '.', ' ');
                }

                SearchLinkClicked(this, text);
            }
        }

        private void LinkLabelPlaybackClicked(object sender)
        {
            Clicked?.Invoke(this);

            if (PlaybackClicked != null)
            {
                var caller = (LinkLabel)sender;
                // The Tag is the toggle state: null or "play" means the next click starts
                // playback, and "stop" means it stops.
                if (PlaybackLabel.Tag == null || PlaybackLabel.Tag.ToString() == "play")
                {
                    var place = StreamsWrapper.Instance().GetFqdnByStreamId(ViolationData.StreamId);
                    // The camera index is the position of this stream among the host's streams,
                    // and it is -1 if the stream is not listed there.
                    var streamIndex = StreamsWrapper.Instance().EnumerateStreams(place).ToList()
                        .IndexOf(ViolationData.StreamId);
                    // The record time is converted to UTC before it is handed to the host.
                    PlaybackClicked(this, place, streamIndex, ViolationData.Timestamp.ToUniversalTime());
                    caller.Tag = "stop";
                    caller.Text = "Остановить просмотр";

                    // The link is disabled for 5 seconds after a start and 2 seconds after a stop.
                    // Each timer stops itself in its first tick, so it fires once.
                    PlaybackLabel.IsInactive = true;
                    new DispatcherTimer(
                        TimeSpan.FromSeconds(5),
                        DispatcherPriority.Normal,
                        (o, args) =>
                        {
                            ((DispatcherTimer)o).Stop();
                            PlaybackLabel.IsInactive = false;
                        },
                        Dispatcher.CurrentDispatcher).Start();
                }
                else
                {
                    ResetPlayback();
                    // An empty place, index -1 and DateTime.MinValue are passed to ask the host to
                    // stop playback.
                    PlaybackClicked(this, "", -1, DateTime.MinValue);

                    PlaybackLabel.IsInactive = true;
                    new DispatcherTimer(
                        TimeSpan.FromSeconds(2),
                        DispatcherPriority.Normal,
                        (o, args) =>
                        {
                            ((DispatcherTimer)o).Stop();
                            PlaybackLabel.IsInactive = false;
                        },
                        Dispatcher.CurrentDispatcher).Start();
                }
            }
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public void ResetPlayback()
        {
            PlaybackLabel.Tag = null;
            PlaybackLabel.Text = "Смотреть";
        }

        private void LinkLabelEditClicked(object sender)
        {
            Clicked?.Invoke(this);

            EditClicked?.Invoke(this);
        }

        private void ProccedLinkClicked(object sender)
        {
            // WaitOne(0) tests the handle without blocking: a signaled handle means authenticated,
            // so an unsignaled one blocks the action at once.
            if (!MainWindow.Instance.ViolationsControlInstance.SyncViolations.IsAuthentificated.WaitOne(0))
            {
                MessageBox.Show(
                    "Невозможно отработать нарушение - пользователь не авторизован",
                    "Ошибка авторизации",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Swaps the action links for the proceed form and focuses the note box;
            // CloseProceedAppendix reverses the swap.
            ActionsPanel.Visibility = Visibility.Collapsed;
            ProceedPanel.Visibility = Visibility.Visible;
            PpeResolveTextBox.CaretBrush = Brushes.Black;
            PpeResolveTextBox.Focus();
        }

        public void CloseProceedAppendix()
        {
            ActionsPanel.Visibility = Visibility.Visible;
            ProceedPanel.Visibility = Visibility.Collapsed;
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Clicked?.Invoke(this);
        }

        private RadioButton GetCheckedRadioButton()
        {
            return RadioPanel1.Children.OfType<RadioButton>()
                .FirstOrDefault(item => item.IsChecked.HasValue && item.IsChecked.Value);
        }

        private void CheckRadioButtonResolution(ViolationResolution resolution)
        {
            // Tags and enum names are compared lowercase with underscores removed, so a tag
            // "member_warned" matches MemberWarned, in the same way Parse reads the server value.
            var rb = RadioPanel1.Children.OfType<RadioButton>().FirstOrDefault(item =>
                item.Tag != null && item.Tag.ToString().ToLower().Replace("_", "") == resolution.ToString().ToLower());
            if (rb != null)
                rb.IsChecked = true;
        }

        /// <summary>
        /// Also called from ReturnToPpeLinkClicked with null arguments. The record is then
        /// ResolvedPpe, so no note is added and the event sent is "return_ppe".
        /// </summary>
        private void SendResolutionButtonClick(object sender, RoutedEventArgs e)
        {
            if (!MainWindow.Instance.ViolationsControlInstance.SyncViolations.IsAuthentificated.WaitOne(0))
            {
                MessageBox.Show(
                    "Невозможно отработать нарушение - пользователь не авторизован",
                    "Ошибка авторизации",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var sb = new StringBuilder();
            var chb = GetCheckedRadioButton();
            // The tag text is sent as it stands, with its underscores, and "" is sent when no
            // radio button is checked.
            var resolution = (chb == null) ? "" : chb.Tag.ToString();

            if (ViolationData.ResolveState == ViolationResolveState.New)
            {
                // Trailing dots are dropped and exactly one is added, so "Checked..." is sent as
                // "Checked."; an empty note sends "".
                var ppeResolveNote = PpeResolveTextBox.Text.Trim().TrimEnd('.');
                if (!string.IsNullOrEmpty(ppeResolveNote))
                {
                    sb.Append($"{ppeResolveNote}.");
                }
            }

            var formContent = new JObject
            {
                ["ppe_resolve_comment"] = sb.ToString(),
                ["resolution"] = resolution,
                ["resolve_state_event"] = (ViolationData.ResolveState == ViolationResolveState.ResolvedPpe)
                    ? "return_ppe"
                    : "resolve_ppe"
            };
            // The loop repeats only after a 401 that renewed the account. Any other error, or a
            // failed renewal, leaves the loop.
            while (true)
            {
                try
                {
                    // After a successful update, SyncNow reloads the records, and the updated
                    // state comes back through that sync.
                    SyncClient.UpdateViolation(ViolationData.Id, formContent);
                    MainWindow.Instance.ViolationsControlInstance.SyncViolations.SyncNow();
                    break;
                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        var response = ex.Response as HttpWebResponse;
                        if (response != null)
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                if (!SyncClient.UpdatePpeAccount())
                                    break;
                            }
                            else
                            {
                                MessageBox.Show(
                                    $"Не получилось обновить статус нарушения: {response.StatusDescription}",
                                    "Сетевая ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                            }
                        }
                        else
                        {
                            MessageBox.Show($"Не получилось обновить статус нарушения: {ex.Message}", "Сетевая ошибка",
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            break;
                        }
                    }
                    else
                    {
                        MessageBox.Show($"Не получилось обновить статус нарушения: {ex.Message}", "Сетевая ошибка",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    }
                }
            }

            // Runs after the loop however it ended, so the form clears and closes even when the
            // update failed.
            PpeResolveTextBox.Text = "";
            CloseProceedAppendix();
        }

        private void PpeResolveTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void ReturnToPpeLinkClicked(object sender)
        {
            if (!MainWindow.Instance.ViolationsControlInstance.SyncViolations.IsAuthentificated.WaitOne(0))
            {
                MessageBox.Show(
                    "Невозможно вернуть нарушение - пользователь не авторизован",
                    "Ошибка авторизации",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Any answer other than No goes on to send the return request.
            if (MessageBox.Show(
                "Вернуть нарушение для отработки в ППЭ?",
                "Подтверждение запроса",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            SendResolutionButtonClick(null, null);
        }

        private void ActionsPanel_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            FormatActionsPanel();
        }

        /// <summary>
        /// Treats TextBlocks in ActionsPanel as separators between links. Walking from the last
        /// child back to index 1, it hides separators until it meets a visible LinkLabel. It then
        /// shows the nearest TextBlock to that link's left and starts hiding again. For children
        /// [L0, T1, L2, T3, L4 collapsed], T3 is hidden and T1 is shown, giving "L0 | L2". Index 0
        /// is never visited, because nothing comes before the first element.
        /// </summary>
        private void FormatActionsPanel()
        {
            var hiding = false;
            for (var i = ActionsPanel.Children.Count - 1; i >= 1; i--)
            {
                var elem = ActionsPanel.Children[i] as FrameworkElement;
                if (hiding)
                {
                    if (elem is TextBlock)
                    {
                        elem.Visibility = Visibility.Visible;
                        hiding = false;
                    }
                }
                else
                {
                    if (elem is TextBlock)
                    {
                        elem.Visibility = Visibility.Collapsed;
                    }
                    else if (elem is LinkLabel && elem.Visibility == Visibility.Visible)
                    {
                        hiding = true;
                    }
                }
            }
        }
    }
}
