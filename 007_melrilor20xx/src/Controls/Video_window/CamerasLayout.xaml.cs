using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DordaVio.RecordSwitch;
using DordaVio.StreamsWrapper;
using ConfigLib;
using ZalneTo;
using melrilor20xx.Classes;
using melrilor20xx.Violations;
using Microsoft.Win32;

namespace melrilor20xx.Controls.Video_window
{
    /// <summary>
    /// Interaction logic for CamerasLayout.xaml
    /// </summary>
    public partial class CamerasLayout : UserControl
    {
        public bool IsPlayBackArchveMode { get; set; } = false;
        
        private bool _fullScreen = false;

        //Таймштамп последнего воспроизведения архива (если сейчас воспроизводится архив).
        //Используется для того, чтобы подхватить воспроизведение после прерывания и продолжить с этого же времени.
        private DateTime _resumeTimestamp;

        //Таймштамп, с которого был запущен просмотр архива.
        //Задается только при переключении камер в режиме архива.
        //Сбрасывается при переходе в режим реального времени.
        //Позволяет сохранить время при выборе камеры из-под архива
        private DateTime _lastArchiveStartupTimestamp;

        //Таймштамп момента изменения
        // - рассадки камер;
        // - полноэкранного режима;
        //Для того, чтобы не менять камеру, если в момент переключения пользователь кликает по одной из камер.        
        public DateTime LayoutChangingTimestamp;
        private static readonly TimeSpan LayoutChangingTimeout = TimeSpan.FromSeconds(2);

        public delegate void DlgOnFullScreenClick(object sender, bool fullScreen);
        public event DlgOnFullScreenClick FullScreenClick;

        public event CameraViewport.DlgOnSideButtonClick PreviewSideButtonClick;

        public delegate void DlgOnViewportClick(object sender, string placeId, bool isSelected);
        public event DlgOnViewportClick OnViewportClick;

        //Отдаем выпуск архива наверх
        public delegate void DlgOnViewportExport(CameraViewport sender, Violations.Model.ViolationData violationData);
        public event DlgOnViewportExport OnViewportExport;
        
        private List<CameraViewport> _viewports = new List<CameraViewport>();

        private Rect[] _viewportsPositions = new Rect[] { };

        public CamerasLayout()
        {
            InitializeComponent();
        }

		bool _isFirstRun = true;
        private void CamerasLayoutLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded may come more than once; the handler is kept once.
            SystemEvents.PowerModeChanged -= SystemEventsOnPowerModeChanged;
            SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;
        }

        //Выход из сна
        private void SystemEventsOnPowerModeChanged(object o, PowerModeChangedEventArgs powerModeChangedEventArgs)
        {
			// After sleep, playback always resumes live, even if the archive was playing before.
			if (powerModeChangedEventArgs.Mode == PowerModes.Resume) StartLivePlayback();
        }

        public void LoadCamerasListFromConfig()
        {
	        int idx = 0;
	        foreach (var camera in HostCanvas.Children.Cast<CameraViewport>())
	        {
		        try
		        {
			        // Key index follows the order of the canvas children, the same order
			        // FlushCamerasListToConfig writes. An empty value leaves the slot alone, and a
			        // failure in one slot does not stop the others.
			        string presetCameraId = ConfigCorewrap._CfgGet($"Cameras/CameraPlace{idx}", "");
			        if( presetCameraId != "" )
				        CameraViewportOnPlaceIdUpdated(camera, presetCameraId);
		        }
		        catch
		        {
			        // ignored
		        }

		        idx++;
	        }
        }

        public void FlushCamerasListToConfig()
        {
	        int idx = 0;
	        foreach (var camera in HostCanvas.Children.Cast<CameraViewport>())
	        {
		        // Released viewports have an empty PlaceId, so their slot is saved as empty and
		        // skipped on load.
		        ConfigCorewrap._CfgSet($"Cameras/CameraPlace{idx}",camera.PlaceId);
		        idx++;
	        }
        }


        public void Parse(string layoutDescription)
        {
	        if (!StreamsWrapper.IsInstantiated) return;
	        // Clicks and side buttons are ignored for LayoutChangingTimeout (2 s) after this
	        // moment.
	        LayoutChangingTimestamp = DateTime.Now;
	        
            var windows = layoutDescription.Split(';');
            if (windows.Length < 1)
            {
                return;
            }
            _viewportsPositions = new Rect[windows.Length];

            int viewportId = 0;
            foreach (string windowDescriptionString in windows)
            {
                string[] windowData = windowDescriptionString.Split(',');
                // Any window without exactly four fields rejects the whole layout.
                // _viewportsPositions has already been replaced by then.
                if (windowData.Length != 4)
                {
                    throw new Exception("Invalid windows description in layout being parsed");
                }

                // Each window is "top,left,width,height" in percent. Left goes into Rect.X and
                // top into Rect.Y, which the resize code reads as Left and Top.
                float top = float.Parse(windowData[0], CultureInfo.InvariantCulture);
                float left = float.Parse(windowData[1], CultureInfo.InvariantCulture);
                float width = float.Parse(windowData[2], CultureInfo.InvariantCulture);
                float height = float.Parse(windowData[3], CultureInfo.InvariantCulture);

                _viewportsPositions[viewportId] = new Rect(left, top, width, height);
                viewportId++;
            }

            RecalculateViewports();
        }

        /// <summary>
        /// Начало воспроизведения по конкретному фиду (заполняет viewport соответствующим фидом).
        /// </summary>
        /// <param name="camView">экран, в который нужно вывести изображение (окно)</param>
        /// <param name="placeId">идентификатор фида, который нужно вывести в окно</param>
        /// <param name="streamId1">идентификатор камеры (строка вида EGESPB-07.150)</param>
        /// <param name="desiredTime">таймштамп, с которого ставится архив. DateTime.MinValue - запустить реал-тайм трансляцию</param>
        private void StartCameraPlayback(CameraViewport camView, string placeId, string streamId1, string streamId2, DateTime desiredTime)
        {
            // Simple job: get URL by StreamID & start playback

            CameraDescription camDesc = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId);
            // Any time before 2000, DateTime.MinValue included, is treated as a request for live
            // video, as is any call made while archive mode is off.
            if (IsPlayBackArchveMode == false || desiredTime < new DateTime(2000,1,1))
            {
                // Leaving archive mode clears the saved archive start, so GetMaxTimestamp cannot
                // fall back to an old archive time later.
                _lastArchiveStartupTimestamp = DateTime.MinValue;
                // Runs on a pool thread (see Task.Run in the public overload), so this method
                // touches only the viewport's playback calls and the timestamp field.
                camView.StartPlayback(playbackUrl1: camDesc.GetLiveUrlForStreamId(streamId1), playbackUrl2: camDesc.GetLiveUrlForStreamId(streamId2),
                    timestampFrom:DateTime.MinValue);
            }
            else
            {
                _lastArchiveStartupTimestamp = desiredTime;
                camView.StartPlayback(playbackUrl1: camDesc.GetRawArchiveUrlForStreamId(streamId1), playbackUrl2: camDesc.GetRawArchiveUrlForStreamId(streamId2),
	                timestampFrom: desiredTime);
            }   
        }

        /// <summary>
        /// Пересчитывает раскладку видеоокон с камерами, выводит на экран нужное количество. Спецэффекты тоже тут.
        /// </summary>
        /// <param name="animate">вешаем спецэффекты или нет</param>
        private void RecalculateViewports(bool animate = true)
        {

            // The canvas is rebuilt from scratch. _viewports keeps every viewport ever made, so a
            // smaller layout leaves spare ones in the list for reuse.
            HostCanvas.Children.Clear();


            for (int i = 0; i < _viewportsPositions.Length; i++)
            {
                CameraViewport camView;
                //Если уже имеем окно, которое можно (и нужно) использовать - складываем в _viewports
                if (_viewports.Count > i)
                {
                    camView = _viewports[i];
                }
                else //Если нет - создаем
                {
                    // New viewports start invisible and get their handlers once. Later layouts
                    // reuse them by index, so handlers are never added twice.
                    camView = new CameraViewport { Tag = i };
                    camView.OnSideButtonClick += cameraViewport_OnSideButtonClick;
                    camView.OnViewportClick += CameraViewportClick;
                    camView.OnPlaceIdUpdated += CameraViewportOnPlaceIdUpdated;
                    camView.Opacity = 0;
                    _viewports.Add(camView);
                }
                HostCanvas.Children.Add(camView);
            }

            Random rnd = new Random();

            if (animate)
            {
                // The longest delay plus duration among the fade-outs sets the timer, so stage 2
                // moves the viewports only after every one has faded. Delay is 300 to 800 ms and
                // duration 0 to 500 ms, so the wait is at most 1300 ms.
                double longestVideoShowAnimationTime = 0;
                foreach (FrameworkElement cView in HostCanvas.Children)
                {
                    double delay = 300 + rnd.NextDouble() * 500;
                    double duration = (rnd.NextDouble() * 500);
                    if (delay + duration > longestVideoShowAnimationTime)
                        longestVideoShowAnimationTime = delay + duration;

                    // Fades to 0.001 rather than 0, leaving the element barely visible while it is
                    // repositioned.
                    MyAnimations.AnimateOpacity(cView, cView.Opacity, 0.001, delay, duration);
                }


                //пересчитывает рассадку, после окончания долгой анимации
                DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Normal)
                {
                    Interval = TimeSpan.FromMilliseconds(longestVideoShowAnimationTime)
                };
                timer.Tick += delegate
                {
                    timer.Stop();
                    RecalculateViewportsStage2(true);
                };
                timer.Start();
            }
            else
            {
                RecalculateViewportsStage2(false);
            }


        }

        public CameraViewport FindCameraViewportByPlaceId(string placeId)
        {
	        return HostCanvas.Children.Cast<CameraViewport>().FirstOrDefault(camView => camView.PlaceId == placeId);
        }

        /// <summary>
        /// Старт воспроизведения камеры
        /// </summary>
        /// <param name="viewport">ссылка на окно, в котором идет трансляция</param>
        /// <param name="startTimestamp">таймштамп, к которому нужно перейти</param>
        /// <param name="overridePlaceId">Plaintext-id фида. Используется, если viewport->PlaceId не соответствует желаемому фиду.</param>
        public void StartCameraPlayback(CameraViewport viewport, DateTime startTimestamp, string overridePlaceId = "")
        {
            var workPlaceId = viewport.PlaceId;
            if ( ! string.IsNullOrEmpty(overridePlaceId) )
                workPlaceId = overridePlaceId;

            // With no streams the viewport keeps its current place and UI state.
            var cameraSwitches = StreamsWrapper.Instance().EnumerateStreams(workPlaceId);

            if (cameraSwitches.Length == 0)
                return;

            viewport.SwitchUItoConnectingMode();
            viewport.PlaceId = workPlaceId;
            
            string stream1 = cameraSwitches[0];
            // A single-stream place gets an empty second stream URL request.
            string stream2 = "";
            if (cameraSwitches.Length > 1)
                stream2 = cameraSwitches[1];

            // Fetching URLs and starting playback run off the UI thread. The connecting state
            // above is set on the caller's thread first.
            Task.Run(() => StartCameraPlayback(viewport, workPlaceId, stream1, stream2, startTimestamp));
        }

        public void CameraViewportOnPlaceIdUpdated(object sender, string newPlaceId)
        {
	        CameraViewport viewport = (CameraViewport)sender;
	        // A newly chosen camera starts at the latest time shown by the other viewports, so it
	        // stays in sync with them in archive mode.
	        var ts = GetMaxTimestamp();
	        this.StartCameraPlayback(viewport,ts,newPlaceId);
        }

        /// <summary>
        /// Выводит выделение оранжевой рамкой UI-элемента камеры с соотв. идентификатором
        /// </summary>
        public void SelectByPlaceId(string placeId)
        {
            foreach (var statement in _viewports)
            {
                // Every viewport showing this place becomes selected and all others are
                // deselected.
                statement.Selected = statement.PlaceId == placeId;
            }
        }

        #region event handlers

        private void CameraViewportClick(object sender, int clickCount)
        {
            //Нажатия на камеры в течение - LayoutChangingTimeout от момента переключения в полноэкранную голову игнорируются
            if( DateTime.Now-LayoutChangingTimestamp < LayoutChangingTimeout )
				return;

            CameraViewport viewport = (CameraViewport) sender;

            if( clickCount < 2 )
            {

                // While the tune image is visible, selection is left as it is, but the click is
                // still reported upward.
                if (viewport.TuneImage.Visibility != Visibility.Visible)
                {
	                // Порядок переключения: если пользователь выбирает уже выбранную камеру,
	                // это трактуется как отмена выбора; если новую - то выбор новой камеры и отмена выбора остальных.

	                //запоминаем предыдущее состояние выделения камеры и выделяем её, переключаем всех остальных
	                bool selected = viewport.Selected;
	                foreach (var cameraViewport in _viewports)
	                {
		                // Clicking the selected viewport deselects it. Clicking any other one
		                // selects only that one.
		                cameraViewport.Selected = !selected && cameraViewport.Equals(sender);
	                }
                }

	            //Передаем состояние о выделении камеры выше по иерархии
				if (OnViewportClick != null) {
                    CameraViewport sndr = (CameraViewport)sender;
                    OnViewportClick.Invoke(this, sndr.PlaceId, sndr.Selected);
                }
            }
            // A double click toggles full screen. It does not change the selection.
            if( clickCount == 2 )
            {
                MakeCameraFullScreen(sender as CameraViewport);
            }
        }

        private void MakeCameraFullScreen(CameraViewport cameraViewport)
        {
	        // Hide the other viewports before resizing, because the full-screen branch of
	        // LayoutsResize sizes only visible viewports.
	        _fullScreen = !_fullScreen;
			cameraViewport.FullScreenOutButton.Visibility = _fullScreen ? Visibility.Visible : Visibility.Hidden;

			if (_fullScreen)
	        {
		        foreach (var viewport in _viewports)
		        {
			        if(!Equals(viewport, cameraViewport))
						viewport.Visibility = Visibility.Collapsed; 
		        }

		        LayoutsResize();
	        }
	        else
	        {
		        // _fullScreen is already false here, so the grid sizes are restored before the
		        // hidden viewports appear again.
		        LayoutsResize(); //Если оставить без этого, то после выхода из фулл скрина камеры становятся гигантскими, пока не пересчитаются по новой.


				foreach (var viewport in _viewports)
		        {
					if(!Equals(viewport, cameraViewport))
		            viewport.Visibility = Visibility.Visible; 
		        }
	        }

	        FullScreenClick?.Invoke(this, _fullScreen);
        }

        /// <summary>
        /// Пересчет раскладки (непосредственное изменение координат фидов на экране + одного фида в полноэкранном режиме)
        /// </summary>
        private void LayoutsResize()
        {
            if( !_fullScreen )
            {
                for (int i = 0; i < _viewportsPositions.Length; i++)
                {
                    // A slot with no matching viewport throws an index error, and that slot is
                    // skipped.
                    try
                    {
                        var viewport = _viewports[i];
                        var viewportRect = _viewportsPositions[i];
                        if (viewport != null)
                        {
                            // Layout values are percentages of this control's size. A width of 50
                            // on a 1200 px wide control gives 600 px.
                            viewport.Width = viewportRect.Width * this.ActualWidth / 100;
                            viewport.Height = viewportRect.Height * this.ActualHeight / 100;
                            viewport.Margin = new Thickness(viewportRect.Left * this.ActualWidth / 100, viewportRect.Top * this.ActualHeight / 100, 0, 0);
                        }
                    }
                    catch
                    {
                        //игнорим отсутствие камер, если разметка изделия была другая и она осталась в конфигурационном файле!
                    }
                }
            }
            else
            {
                foreach (var viewport in _viewports)
                {
                    if (viewport.Visibility == Visibility.Visible)
                    {
                        viewport.Width = this.ActualWidth;
                        viewport.Height = this.ActualHeight;
                        viewport.Margin = new Thickness(0, 0, 0, 0);
                    }
                }
            }
        }

        private void RecalculateViewportsStage2(bool animate)
        {
            if (_isFirstRun)
            {
                _isFirstRun = false;
            }
            Random rnd = new Random();

            int viewPortNumber = 0;
            List<FrameworkElement> cardsToRemove = new List<FrameworkElement>();
            foreach (var cardView in HostCanvas.Children.OfType<FrameworkElement>())
            {
                // Canvas children past the number of layout slots are released and removed after
                // the loop. The collection cannot be changed while it is being enumerated.
                if (viewPortNumber >= _viewportsPositions.Length)
                {
                    cardsToRemove.Add(cardView);
                    continue;
                }

                var viewportRect = _viewportsPositions[viewPortNumber];

                cardView.Width = viewportRect.Width * this.ActualWidth / 100;
                cardView.Height = viewportRect.Height * this.ActualHeight / 100;
                cardView.Margin = new Thickness(viewportRect.Left * this.ActualWidth / 100, viewportRect.Top * this.ActualHeight / 100, 0, 0);

                viewPortNumber++;

                if (animate)
                {
                    double delay = 300 + rnd.NextDouble() * 500;
                    double duration = (rnd.NextDouble() * 500);

                    // Fade-in starts 900 to 2400 ms later and lasts up to 1000 ms, so it comes in
                    // after the move.
                    MyAnimations.AnimateOpacity(cardView, cardView.Opacity, 1, delay * 3, duration * 2);
                }
            }

            HostCanvas.RenderTransform = new ScaleTransform(1, 1);
			//Лишние вьюпорты убираем с экрана и освобождаем, как и те, что остались за пределами раскладки
			if (cardsToRemove.Count > 0)
            {
                foreach (var cardView in cardsToRemove)
                {
                    var cameraViewPort = (CameraViewport) cardView;
                    ReleaseViewport(cameraViewPort);
                    HostCanvas.Children.Remove(cardView);
                }
            }
            // Viewports kept in _viewports but no longer on the canvas are stopped and cleared
            // too. They stay in the list so a larger layout can reuse them.
            if (_viewports.Count > HostCanvas.Children.Count)
            {
                for (int index = HostCanvas.Children.Count, i = index; i < _viewports.Count; i++)
                {
                    ReleaseViewport(_viewports[i]);
                }
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            LayoutsResize();
        }

        public void cameraViewport_OnSideButtonClick(object sender, CameraViewport.SideButtons button)
        {
            //Нажатия на кнопки управления камерами в течение - LayoutChangingTimeout от момента переключения в полноэкранную голову игнорируются
            if (DateTime.Now - LayoutChangingTimestamp < LayoutChangingTimeout)
                return;
            
			PreviewSideButtonClick?.Invoke(sender, button);
			var viewport = (CameraViewport)sender;
			// On exit the viewport leaves full screen before it is cleared, so the other viewports
			// are shown again.
			if (button == CameraViewport.SideButtons.Delete)
			{
				viewport.Selected = false;
				if (_fullScreen)
				{
					MakeCameraFullScreen(viewport);
				}
				ReleaseViewport(sender);
                // An empty place id and false tell listeners that nothing is selected now.
                OnViewportClick?.Invoke(viewport, "",false);
			}
			else if (button == CameraViewport.SideButtons.RecordSwitch)
			{
				SwitchHelper.InvertRecordingStateAsync(viewport.PlaceId);
			}
			else if (button == CameraViewport.SideButtons.CameraSwitch)
			{
				SwitchViewportCamera((CameraViewport)sender);
			}
            else if (button == CameraViewport.SideButtons.Export)
            {
                OnViewportExport?.Invoke((CameraViewport)sender,viewport.AttachedViolation);
            }

			else if ((button == CameraViewport.SideButtons.Alert) &&
					 (Timestamps.UnixTimeToDateTime(viewport.RenderTimestamp.Value) >= new DateTime(2017, 1, 1)))
			{
				DateTime ts = Timestamps.UnixTimeToDateTime(viewport.RenderTimestamp.Value);
				// CameraIndex picks which of the place's streams the violation is filed against.
				var dlg = new AddViolation {Owner = Application.Current.MainWindow, DataContext = new AddViolationViewModel(ts, StreamsWrapper.Instance().EnumerateStreams(viewport.PlaceId)[viewport.CameraIndex], null,null,null)};
				var DialogResult = dlg.ShowDialog();
				if (DialogResult == true)
				{
					MainWindow.Instance.ViolationsControlInstance.ReloadLocalViolations();
				}
			}
        }

		#endregion

		public void ReleaseViewport(object sender)
        {
            var viewport = (CameraViewport) sender;
            // PlaceId is cleared so GetMaxTimestamp, the resume logic and the config flush all
            // treat the slot as empty.
            viewport.PlaceId = "";
            viewport.StopPlayback(false);
        }

        private void SwitchViewportCamera(CameraViewport viewPort)
        {
            // Flips between stream 0 and stream 1.
            viewPort.CameraIndex = 1 - viewPort.CameraIndex;
        }

        /// <summary>
        /// Возвращает наибольший таймштамп среди занятых окон; если он не задан - таймштамп запуска архива
        /// </summary>
        public DateTime GetMaxTimestamp()
        {
            // Empty places count as 0, so they never win the maximum.
            double[] viewPortArray = _viewports.Select(cameraViewport => cameraViewport.PlaceId != "" ? cameraViewport.RenderTimestamp.Value : 0)
                                               .Concat(new double[] { 0 }).ToArray();
            var maxTimestampEpoch =
                Enumerable.Max(viewPortArray);

            var maxTimestamp = Timestamps.UnixTimeToDateTime(maxTimestampEpoch);

            // A maximum before 2000, such as epoch 0 when nothing is rendering, means no usable
            // render time, so the archive start time is used instead. In live mode that value is
            // DateTime.MinValue.
            if (maxTimestamp < new DateTime(2000, 1, 1))
                maxTimestamp = _lastArchiveStartupTimestamp;
            
            return maxTimestamp;
        }

        public void StartArchivePlayback(DateTime timestamp)
        {
            IsPlayBackArchveMode = true;
            foreach (CameraViewport cameraViewport in _viewports.Where(cameraViewport => !string.IsNullOrEmpty(cameraViewport.PlaceId)))
            {
                this.StartCameraPlayback(cameraViewport, timestamp,"");
            }
        }
		
        public void StartLivePlayback()
        {
            IsPlayBackArchveMode = false;
            foreach (CameraViewport cameraViewport in _viewports.Where(cameraViewport => !string.IsNullOrEmpty(cameraViewport.PlaceId)))
            {
                this.StartCameraPlayback(cameraViewport, DateTime.Now,"");
            }
        }


        /// <summary>
        /// Обновляет состояние кнопки записи указанной камеры
        /// </summary>
        public void UpdatePlace(string placeId)
        {
            foreach (var viewport in _viewports)
            {
                if (viewport.PlaceId == placeId)
                {
                    CameraDescription desc = StreamsWrapper.Instance().GetCameraDescriptionByFqdn(placeId);
                    // The button receives true when recording is not Manual. Only the first
                    // viewport showing the place is updated.
                    viewport.UpdateRecordButton(!(desc.IsRecorded == CameraDescription.RecordMode.Manual));
                    break;
                }
            }
        }

		public void StopAllStreamsWithResume(bool wait = false)
        {

            // The resume time is captured before the streams stop, while render timestamps are
            // still current.
            _resumeTimestamp = GetMaxTimestamp();
            var task = Task.Run(() =>
            {
                foreach (var cameraViewport in _viewports)
                {
                    cameraViewport.StopPlayback(false);
                }
            });
            if (wait)
                task.Wait(5000);
            
        }

        public void ResumeAllStreams()
        {
            // Archive playback resumes from the time saved by StopAllStreamsWithResume.
            if (IsPlayBackArchveMode)
                this.StartArchivePlayback(_resumeTimestamp);
            else
                this.StartLivePlayback();
        }

        public void Pause(bool isPaused)
        {
	        _viewports.ForEach(x => x.IsPaused = isPaused);
		}
    }
}
