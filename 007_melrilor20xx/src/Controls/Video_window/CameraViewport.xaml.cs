/*
 * A WPF control that shows one grid cell of video for a place id, with CamerasCount stream slots
 * (two by default), only one of which is active at a time. StartPlayback stops the old streams. On
 * background tasks it then builds new ApiUnbuffered objects, attaches their frame and failure
 * callbacks, and starts loading once the source checks pass. Frame callbacks arrive off the UI
 * thread and map their sender back to a slot through _apiArray. The first accepted frame switches
 * the cell from connecting or no-video mode to video mode through the dispatcher.
 * ParseActiveCameraState picks the UI mode from the active slot's render flag and stream state,
 * and the mouse handlers animate the button panel and turn clicks into SideButtons or viewport
 * click events for the owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DordaVio.Advertizer;
using DordaVio.ArchiveCrawler;
using DordaVio.StreamsWrapper;
using ZalneTo;
using LoggerLib;
using Netlib2.SyncPrimitives;
using DateTime = System.DateTime;
using UiToolset.Video;
using melrilor20xx.Violations.Model;

namespace melrilor20xx.Controls.Video_window;

public partial class CameraViewport : UserControl
{
    /// <summary>
    /// Identifies the control behind OnSideButtonClick; ButtonClick maps sensor grids to these by
    /// position, and CameraSwitch comes only from Camera1ButtonClick and Camera2ButtonClick.
    /// </summary>
    public enum SideButtons
    {
        Delete,
        CameraSwitch,
        RecordSwitch,
        Alert,
        Export,
        AddCamera,
    }
    
    public delegate void DlgOnSideButtonClick(object sender, SideButtons button);
    public delegate void DlgOnViewportClick(object sender, int clickCount);
    public delegate void DlgOnPlaceIdUpdated(object sender, string newPlaceId);
    
    public ViolationData? AttachedViolation { get; set; }
    
    /// <summary>
    /// Read once per control; only the text "yes", in any letter case, turns the spinner on in
    /// connecting, reconnect and no-video modes.
    /// </summary>
    private readonly bool _isProgressSpinnerEnabled =
        ConfigLib.ConfigCorewrap._CfgGet("IsProgressSpinnerEnabled", "no").ToLower() == "yes";
    
    /// <summary>
    /// Timestamp of the last frame accepted by ApiOnRenderFrame from any slot, including the single
    /// first frame of an inactive slot; StopPlayback sets it back to 0.
    /// </summary>
    public ThreadSafeDouble RenderTimestamp { get; } = new ThreadSafeDouble(0);
    
    /// <summary>
    /// One stream object per camera slot, with the same indexes as _isCameraRendered; the array
    /// object is also the lock for every read or replacement of its entries. StopPlayback nulls the
    /// slots and StartPlayback fills them again.
    /// </summary>
    private readonly ApiUnbuffered?[] _apiArray = new ApiUnbuffered?[CamerasCount];
    /// <summary>
    /// Per-slot flag meaning a frame from that slot was accepted since the last StartPlayback or
    /// loader failure; ParseActiveCameraState uses it to choose video mode on a camera switch.
    /// </summary>
    private readonly ThreadSafeBool[] _isCameraRendered = new ThreadSafeBool[CamerasCount];
    
    private readonly ThreadSafeLong _activeCameraIndex = new ThreadSafeLong(0);
    
    /// <summary>
    /// Set for 300 ms after a side button press so the same press is not also handled by
    /// VideoClick.
    /// </summary>
    private readonly ThreadSafeBool _videoClickSuppressesed = new ThreadSafeBool(false);
    
    /// <summary>
    /// True while the UI waits for a first frame before switching to video mode; ApiOnRenderFrame
    /// clears it, and StopPlayback, a loader failure and no-video mode set it again. VideoHover and
    /// VideoLeave also read it to keep buttons off the empty cell.
    /// </summary>
    private readonly ThreadSafeBool _isInitialRender = new ThreadSafeBool(true);
    private readonly ThreadSafeBool _isPaused = new ThreadSafeBool(false);
    
    private readonly ThreadSafeBool _isCameraTimestampVisible = new ThreadSafeBool(false);
    
    private readonly object _placeIdLock = new object();
    private string _placeId = "";
    
    /// <summary>
    /// True when the last StartPlayback was given a start time other than DateTime.MinValue, i.e.
    /// archive rather than live playback; the background start task and no-video mode read it.
    /// </summary>
    private bool _isArchiveRequested = false;
    
    public bool IsPaused
    {
        get => _isPaused.IsTrue;
        set => _isPaused.Value = value;
    }
    
    /// <summary>
    /// Field initializers size the slot arrays from this value when each control is created, so a
    /// later change affects only controls created after it.
    /// </summary>
    public static int CamerasCount = 2;
    
    public string PlaceId
    {
        // Stores the id under its own lock because frame callbacks read it on other threads, then
        // updates the title and buttons, so it has to run on the UI thread. An id without a camera
        // description gives an empty title, hidden switch buttons, and visible export and record
        // buttons.
        set
        {
            lock (_placeIdLock)
            {
                _placeId = value;
            }
            
            CameraDescription? cameraInfo = ((CamerasStorage)StreamsWrapper.Instance()).GetCameraDescriptionByFqdn(value);
            
            CameraTitle.Text = cameraInfo?.GetFormattedName() ?? "";

            // Only Usb devices have two cameras, so only they get the camera switch buttons.
            CameraSwitchButtons.Visibility = cameraInfo != null && cameraInfo.CameraType == CameraDescription.DeviceType.Usb ? Visibility.Visible : Visibility.Hidden;
            
            ExportButtonContainer.Visibility = cameraInfo != null && cameraInfo.CameraType == CameraDescription.DeviceType.Rtsp
                ? Visibility.Collapsed
                : Visibility.Visible;
            
            // Record and export are shown or hidden together. Both are collapsed for RTSP cameras.
            RecordButtonContainer.Visibility = ExportButtonContainer.Visibility;
        }
        
        get
        {
            lock (_placeIdLock)
            {
                return _placeId;
            }
        }
    }
    
    /// <summary>
    /// The setter recolors the switch buttons and reapplies the UI mode for the new slot. Callers
    /// must keep the value within 0..CamerasCount-1, because ParseActiveCameraState and
    /// CurrentCameraStreamState index the slot arrays with it.
    /// </summary>
    public int CameraIndex
    {
        get { return (int)_activeCameraIndex.Value; }

        set
        {
            _activeCameraIndex.Value = value;
            UpdateCameraSwitchButtons();
            ParseActiveCameraState();
        }
    }

    private void UpdateCameraSwitchButtons()
    {
        // The lighter gray marks the active camera; any index other than 0 highlights the second
        // button.
        if (CameraIndex == 0)
        {
            Camera1Button.Background = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160));
            Camera2Button.Background = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
        }
        else
        {
            Camera1Button.Background = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
            Camera2Button.Background = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160));
        }
    }
    
    public event DlgOnSideButtonClick? OnSideButtonClick;
    public event DlgOnViewportClick? OnViewportClick;
    public event DlgOnPlaceIdUpdated? OnPlaceIdUpdated;
    
    /// <summary>
    /// The timer below calls UiScanTimer every 500 ms on the dispatcher of the creating thread.
    /// AlertButton copies the visibility of MainWindow.Instance.ViolationsTab, so the main window
    /// instance must exist before any viewport is constructed.
    /// </summary>
    public CameraViewport()
    {
        InitializeComponent();

        // Trigger UI refresh timer
        new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, UiScanTimer,
            Dispatcher.CurrentDispatcher).Start();

        AlertButton.Visibility = MainWindow.Instance.ViolationsTab.Visibility;

        TuneImage.Source = MelrilorImagesSource.DefaultImage;

        NoVideoImage.Source = MelrilorImagesSource.NoVideoImage;
        NoRtspVideoImage.Source = MelrilorImagesSource.NoRtspVideoImage;
        ConnectingImage.Source = MelrilorImagesSource.ConnectingImage;
        ReconnectingImage.Source = MelrilorImagesSource.ReconnectImage;

        // These first stream objects have no handlers attached, so they raise no callbacks here;
        // CurrentCameraStreamState can still query them until StartPlayback replaces them.
        for (int i = 0; i < CamerasCount; ++i)
        {
            _isCameraRendered[i] = new ThreadSafeBool(false);
            _apiArray[i] = new ApiUnbuffered();
        }

        BorderBrush = new SolidColorBrush();

        CameraSwitchPanel.Visibility =
            Visibility.Hidden; // To prevent it to appear on startup even without cursor position

        // The debug timestamp overlay follows the same "yes" rule as the spinner setting.
        _isCameraTimestampVisible.Value = ConfigLib.ConfigCorewrap._CfgGet("DebugShowCameraTimestamp", "no").ToLower() ==
                                          "yes";
        CameraTimestamp.Visibility =
            _isCameraTimestampVisible.Value == true ? Visibility.Visible : Visibility.Hidden;
        
        // Runs UpdateCameraSwitchButtons and ParseActiveCameraState; PlaceId is still empty here,
        // so the cell starts in idle mode.
        CameraIndex = 0;
    }
    
    /// <summary>
    /// Finds the slot by reference. It returns -1 when StopPlayback has nulled the sender's slot or
    /// StartPlayback has replaced it, and callers drop such late callbacks.
    /// </summary>
    private int CameraIndexFromApi(object apiSender)
    {
        lock (_apiArray)
        {
            return Array.IndexOf(_apiArray, apiSender);
        }
    }

    /// <summary>
    /// Called on the stream's thread for each frame. Locking the sender serializes the calls of one
    /// stream while two slots can still run at the same time. Negative width and height together
    /// mean bitmap is a Direct3D surface; otherwise it is pixel data of width by height.
    /// </summary>
    private void ApiOnRenderFrame(object sender, double timestamp, IntPtr bitmap, int width, int height)
    {
        int currentCameraIdx = CameraIndexFromApi(sender);

        lock (sender) // serialize ApiOnRenderFrame() calls
        {
            // Drops frames while no place is assigned or after the sender has been detached.
            if (String.IsNullOrEmpty(PlaceId) || currentCameraIdx < 0)
                return;

            // For an inactive slot, or while paused, only the first frame after a reset gets
            // through, and it is handled like an active frame, including the push below. Example:
            // active slot 0, slot 1 sends frames at t=10.00 and t=10.04; the first is pushed and
            // marks slot 1 rendered, the second is dropped.
            if (CameraIndex != currentCameraIdx || _isPaused.IsTrue)
            {
                // Render first frame for inactive camera. When the camera has been changed in UI,
                // make sure to render its frame before switch UI.

                if (_isCameraRendered[currentCameraIdx].IsTrue)
                    return;
            }
                
            _isCameraRendered[currentCameraIdx].Set();
            RenderTimestamp.Value = timestamp;

            // Only the first accepted frame after _isInitialRender was set switches the UI. Invoke
            // blocks this stream thread, still holding the sender lock, until the UI thread has
            // finished.
            if (_isInitialRender.IsTrue && !String.IsNullOrEmpty(PlaceId))
            {
                _isInitialRender.Reset();
                
                Dispatcher.Invoke(() =>
                {
                    SwitchUItoVideoMode();

                    // At the moment of switching the UI to video mode, is the cursor over the window?
                    if (IsMouseOver && CameraSwitchPanel.Opacity < 0.01)
                        VideoHover(this, null);
                });
            }
            
            // Debug overlay showing the frame's Unix timestamp as a local long time string.
            if (_isCameraTimestampVisible.IsTrue)
            {
                Dispatcher.Invoke(() =>
                {
                    CameraTimestamp.Text = Timestamps.UnixTimeToDateTime(timestamp).ToLocalTime().ToLongTimeString();
                });
            }

            // Exceptions from the push are swallowed, so one bad frame is lost while the flags set
            // above stay as they are.
            try
            {
                if (width < 0 && height < 0)
                    VideoViewport.PushD3DSurface(bitmap);
                else
                    VideoViewport.PushBitmapData(bitmap, width, height);
            }
            catch
            {
                // Nothing to do with it. :(
            }
        }
    }

    /// <summary>
    /// Like the other mode methods, it runs its body on the UI thread with a blocking Invoke, so
    /// stream threads can call it. ButtonsPanel is left alone here and follows the hover handlers.
    /// </summary>
    public void SwitchUItoVideoMode()
    {
        this.Dispatcher.Invoke(() =>
        {
            TuneImage.Visibility = Visibility.Hidden;
            BorderRect.Visibility = Visibility.Hidden;
            this.VideoViewport.Visibility = Visibility.Visible;
            NoVideoImage.Visibility = Visibility.Hidden;
            NoRtspVideoImage.Visibility = Visibility.Hidden;
            ConnectingImage.Visibility = Visibility.Hidden;
            ReconnectingImage.Visibility = Visibility.Hidden;
            ProgressSpinner.IsActive = false;
        });
    }

    /// <summary>
    /// Used when the active slot's loader fails; it shows the buttons and switch panel without
    /// waiting for a hover.
    /// </summary>
    private void SwitchUItoReconnectMode()
    {
        this.Dispatcher.Invoke(() =>
        {
            ProgressSpinner.IsActive = _isProgressSpinnerEnabled;

            VideoViewport.Visibility = Visibility.Hidden;
            ReconnectingImage.Visibility = Visibility.Visible;

            ButtonsPanel.Visibility = Visibility.Visible;
            CameraSwitchPanel.Visibility = Visibility.Visible;
        });
    }

    /// <summary>
    /// With preserveConnectingState true, passed in by StartPlayback through StopPlayback, the
    /// connecting image, buttons and spinner stay as they are, so a restart goes from connecting to
    /// connecting without the empty-cell image. Any exception from the dispatch is swallowed.
    /// </summary>
    public void SwitchUItoIdleMode(bool preserveConnectingState = false)
    {
        try
        {
            this.Dispatcher.Invoke(() =>
            {
                if (preserveConnectingState)
                {
                    // Only when the connecting image is already hidden is a bare player shown,
                    // with buttons but no tune image.
                    if (ConnectingImage.Visibility == Visibility.Hidden)
                    {
                        // Video buffers was cleared somehow, but the port state is still considered as "Connecting",
                        // so partially render player UI without input data
                        
                        TuneImage.Visibility = Visibility.Hidden;

                        ButtonsPanel.Visibility = Visibility.Visible;
                        CameraSwitchPanel.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    TuneImage.Visibility = Visibility.Visible; // Empty cell image
                    ConnectingImage.Visibility = Visibility.Hidden; // Connecting image
                }
                
                BorderRect.Visibility = Visibility.Visible; // Border around the cell

                this.VideoViewport.Visibility = Visibility.Hidden;
                NoVideoImage.Visibility = Visibility.Hidden;
                NoRtspVideoImage.Visibility = Visibility.Hidden;
                ReconnectingImage.Visibility = Visibility.Hidden;

                // Only in full idle mode do the buttons animate out and the spinner stop.
                if (!preserveConnectingState)
                {
                    HideButtonsPanel();
                    ProgressSpinner.IsActive = false;
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shown by StartPlayback, and by ParseActiveCameraState when the active stream reports
    /// Connecting or Reconnecting.
    /// </summary>
    public void SwitchUItoConnectingMode()
    {
        this.Dispatcher.Invoke(() =>
        {
            BorderRect.Visibility = Visibility.Visible; // Border around the cell

            this.VideoViewport.Visibility = Visibility.Hidden;
            NoVideoImage.Visibility = Visibility.Hidden;
            NoRtspVideoImage.Visibility = Visibility.Hidden;
            TuneImage.Visibility = Visibility.Hidden;
            ConnectingImage.Visibility = Visibility.Visible;
            ProgressSpinner.IsActive = _isProgressSpinnerEnabled;

            // If connection is too fast, user may "hit" the mouse cursor into the window. Apply mouse hover callback manualy.
            if (IsMouseOver && CameraSwitchPanel.Opacity < 0.01)
                VideoHover(this, null);
        });
    }

    /// <summary>
    /// Used when the active slot has no rendered frame and its stream is not connecting; the
    /// buttons are shown without a hover.
    /// </summary>
    private void SwitchUItoNoVideoMode()
    {
        this.Dispatcher.Invoke(() =>
        {
            ProgressSpinner.IsActive = _isProgressSpinnerEnabled;

            this.VideoViewport.Visibility = Visibility.Hidden;

            ButtonsPanel.Visibility = Visibility.Visible;
            CameraSwitchPanel.Visibility = Visibility.Visible;

            ConnectingImage.Visibility = Visibility.Hidden;

            // RTSP archive stream is a special case. Main stream is mandatory, show correct image hint.
            var cameraInfo = ((CamerasStorage)StreamsWrapper.Instance()).GetCameraDescriptionByFqdn(PlaceId);

            // Only an RTSP camera asked for archive gets the RTSP-specific image; StartPlayback
            // never starts a loader in that case.
            if (cameraInfo != null && cameraInfo.CameraType == CameraDescription.DeviceType.Rtsp && _isArchiveRequested)
            {
                NoRtspVideoImage.Visibility = Visibility.Visible;
            }
            else
            {
                NoVideoImage.Visibility = Visibility.Visible;
            }

            // Start watching video stream for first frame receive - it will change the UI again
            _isInitialRender.Set();

            // If connection is too fast, user may "hit" the mouse cursor into the window. Apply mouse hover callback manualy.
            if (IsMouseOver && CameraSwitchPanel.Opacity < 0.01)
                VideoHover(this, null);
        });
    }

    /// <summary>
    /// Turns on clipping and sets high-quality bitmap scaling on the control, its host grid, the
    /// selection rectangle and VideoViewport.
    /// </summary>
    private void CameraViewportLoaded(object sender, RoutedEventArgs e)
    {
        ClipToBounds = true;

        VideoViewport.ScalingMode = BitmapScalingMode.HighQuality;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        RenderOptions.SetBitmapScalingMode(HostGrid, BitmapScalingMode.HighQuality);
        RenderOptions.SetBitmapScalingMode(SelectionRect, BitmapScalingMode.HighQuality);
    }

    /// <summary>
    /// Execute correct UI mode and behavior for current camera, fill UI controls for currently active camera index.
    /// </summary>
    private void ParseActiveCameraState()
    {
        // A rendered frame wins over the stream state, so a slot that has shown a frame stays in
        // video mode even while its stream reports Reconnecting. Example: slot 1 is rendered and
        // Reconnecting, so video mode is chosen. Start tasks also call this off the UI thread
        // after a failed readiness check.
        if (!String.IsNullOrEmpty(PlaceId))
        {
            ThreadSafeBool apiRendered = _isCameraRendered[CameraIndex];
            StreamStates streamState = CurrentCameraStreamState;
            
            if (apiRendered.IsTrue)
            {
                SwitchUItoVideoMode();
            }
            else if (streamState == StreamStates.Connecting || streamState == StreamStates.Reconnecting)
            {
                SwitchUItoConnectingMode();
            }
            else
            {
                SwitchUItoNoVideoMode();
            }
        }
        else
        {
            SwitchUItoIdleMode();
        }
    }

    /// <summary>
    /// StopPlayback(true) detaches and nulls the old slots, then the render flags are cleared and
    /// connecting mode is shown. The place id and camera description are captured now, so the
    /// background work uses this call's values. The code below dereferences cameraInfo, so PlaceId
    /// must name a known camera.
    /// </summary>
    public void StartPlayback(string playbackUrl1, string playbackUrl2, DateTime timestampFrom)
    {
        Task[] stopTasks = StopPlayback(true);

        foreach (ThreadSafeBool isRendered in _isCameraRendered)
        {
            isRendered.Reset();
        }
        
        _isArchiveRequested = timestampFrom != DateTime.MinValue;

        SwitchUItoConnectingMode();

        TimeMeasure stopMeasure = new TimeMeasure("Stop task");

        string instanceId = PlaceId;
        var cameraInfo = ((CamerasStorage)StreamsWrapper.Instance()).GetCameraDescriptionByFqdn(instanceId);

        // Waits up to 20 s for the old streams to be disposed and logs how long that took, then
        // continues anyway and starts each new slot on its own task.
        Task.Run(() =>
        {
            stopMeasure.Start();
            
            Task.WaitAll(stopTasks, 20000);
            
            stopMeasure.Stop();
            stopMeasure.Log();
            
            Task.Run(() =>
            {
                ApiUnbuffered api1 = new ApiUnbuffered();

                // Handlers are attached and the slot stored under the array lock, so
                // CameraIndexFromApi finds the new object for its callbacks.
                lock (_apiArray)
                {
                    api1.OnRenderFrame += ApiOnRenderFrame;
                    api1.OnLoaderFailed += ApiOnLoaderFailed;
                    _apiArray[0] = api1;
                }

                bool isCameraReady;

                // Readiness by device type: live Ip is always ready, archive Ip asks
                // ArchiveCrawler for archive at the local start time, Rtsp follows the comment
                // below, and the remaining types check the HTTP URL with the start time. Example:
                // an Ip camera with timestampFrom equal to DateTime.MinValue is ready and starts
                // live.
                if (cameraInfo.CameraType == CameraDescription.DeviceType.Ip)
                {
                    if (_isArchiveRequested)
                    {
                        bool isVkArchiveReady = ArchiveCrawler.Instance().IsArchivePresentAtMoment(timestampFrom.ToLocalTime(), instanceId);

                        LoggerCorewrap._LogDebug("Checking for VK archive present at moment {0} for place id {1}: {2}",
                            new object[] { timestampFrom.ToLocalTime(), instanceId, isVkArchiveReady });

                        isCameraReady = isVkArchiveReady;
                    }
                    else
                    {
                        isCameraReady = true;
                    }
                }
                else if (cameraInfo.CameraType == CameraDescription.DeviceType.Rtsp)
                {
                    // An RTSP camera can only play live. Asking it for the archive leaves the
                    // camera not ready, which leads to the no-RTSP-video image.
                    isCameraReady = !_isArchiveRequested;
                }
                else
                {
                    isCameraReady = AdvertizerUtilities.IsHttpUrlValid(playbackUrl1, timestampFrom);
                }

                // When the source is not ready the loader is never started, and the mode is worked
                // out again from the cleared render flags and the new object's stream state.
                if (isCameraReady)
                {
                    api1.StartLoader(playbackUrl1, Timestamps.DateTimeToUnixTime(timestampFrom));
                }
                else
                {
                    ParseActiveCameraState();
                }
            });

            // The second stream is started only for Usb (two-camera) devices. For all other types, slot
            // 1 stays null after a restart.
            if (cameraInfo.CameraType == CameraDescription.DeviceType.Usb)
            {
                // The second slot follows the same steps as the first, but its readiness is only
                // the HTTP URL check for playbackUrl2.
                Task.Run(() =>
                {
                    ApiUnbuffered api2 = new ApiUnbuffered();

                    lock (_apiArray)
                    {
                        api2.OnRenderFrame += ApiOnRenderFrame;
                        api2.OnLoaderFailed += ApiOnLoaderFailed;
                        _apiArray[1] = api2;
                    }

                    if (AdvertizerUtilities.IsHttpUrlValid(playbackUrl2, timestampFrom))
                    {
                        api2.StartLoader(playbackUrl2, Timestamps.DateTimeToUnixTime(timestampFrom));
                    }
                    else
                    {
                        ParseActiveCameraState();
                    }
                });
            }
        });
    }

    /// <summary>
    /// Runs on the stream's thread and ignores detached senders. It clears the slot's render flag
    /// and sets the initial-render flag again, so the next accepted frame switches the UI back to
    /// video mode. A failed inactive slot only loses its flag, and switching to it later shows
    /// connecting or no-video mode.
    /// </summary>
    private void ApiOnLoaderFailed(object sender, string message)
    {
        int currentCameraIdx = CameraIndexFromApi(sender);
        if (currentCameraIdx < 0)
            return;

        _isInitialRender.Set(); // Reset to switch UI to idle again after.
        _isCameraRendered[currentCameraIdx].Reset();

        if (CameraIndex == currentCameraIdx)
        {
            // Some streams - notably VK Push may lack for some content on reconnect, stream may get a delay.
            SwitchUItoReconnectMode();
        }
    }
    
    /// <summary>
    /// Handlers are removed first under the lock, and late callbacks that look up their sender
    /// after the slots are nulled below get -1 and return. Each old object is disposed on its own
    /// task, and exceptions are ignored. The returned tasks let callers wait for disposal, as
    /// StartPlayback does; the array is empty when no slot held an object.
    /// </summary>
    public Task[] StopPlayback(bool preserveConnectingState = false)
    {
        // Suppress rendering callbacks OnRenderFrame before releasing callbacks
        lock (_apiArray)
        {
            foreach (var api in _apiArray.Where(api => api != null))
            {
                api.OnRenderFrame -= ApiOnRenderFrame;
                api.OnLoaderFailed -= ApiOnLoaderFailed;
            }
        }
        
        SwitchUItoIdleMode(preserveConnectingState);

        var stopTaskList = new List<Task>();
        lock (_apiArray)
        {
            for (int i = 0; i < _apiArray.Length; ++i)
            {
                ApiUnbuffered api = _apiArray[i];
                _apiArray[i] = null;

                if (api != null)
                {
                    Task stopTask = Task.Run(() =>
                    {
                        try
                        {
                            // Objects whose stream is already Idle are not disposed.
                            if (api.GetStreamState() != StreamStates.Idle)
                                api.Dispose();
                        }
                        catch (Exception e)
                        {

                        }
                    });
                    
                    stopTaskList.Add(stopTask);
                }
            }
        }

        // Set again so that the first frame after a restart switches the UI to video mode.
        _isInitialRender.Set(); // Initial render mode is on again. We're stopping video here.
        RenderTimestamp.Value = 0;

        return stopTaskList.ToArray();
    }

    /// <summary>
    /// While waiting for a first frame with none of the no-video, RTSP or connecting images shown,
    /// which means the empty cell, the buttons stay hidden. Otherwise the panel slides from 40 px
    /// to 0 and the switch panel fades in, each over 200 ms.
    /// </summary>
    private void VideoHover(object sender, MouseEventArgs e)
    {
        if (_isInitialRender.IsTrue && NoVideoImage.Visibility == Visibility.Hidden &&
            NoRtspVideoImage.Visibility == Visibility.Hidden && ConnectingImage.Visibility == Visibility.Hidden)
            return; // Don't show buttons while connecting/refreshing with Empty Rect are shown.

        ButtonsPanel.Visibility = Visibility.Visible;
        Classes.MyAnimations.AnimateRenderTranslation(ButtonsPanel, TranslateTransform.XProperty, 40, 0, 200);

        CameraSwitchPanel.Visibility = Visibility.Visible;
        Classes.MyAnimations.AnimateOpacity(CameraSwitchPanel, CameraSwitchPanel.Opacity, 1.0, 200);
    }

    /// <summary>
    /// Under the same empty-cell condition the panel jumps straight to its 40 px hidden position
    /// without animation.
    /// </summary>
    private void VideoLeave(object sender, MouseEventArgs e)
    {
        if (_isInitialRender.IsTrue && NoVideoImage.Visibility == Visibility.Hidden &&
            NoRtspVideoImage.Visibility == Visibility.Hidden && ConnectingImage.Visibility == Visibility.Hidden)
        {
            ButtonsPanel.RenderTransform = new TranslateTransform(40, 0);
            ButtonsPanel.Visibility = Visibility.Hidden;
            return; // Don't hide buttons with Connecting/No video rect are shown.
        }

        HideButtonsPanel();
    }

    /// <summary>
    /// Both panels become Hidden only when their 200 ms animations finish.
    /// </summary>
    private void HideButtonsPanel()
    {
        Classes.MyAnimations.AnimateRenderTranslation(ButtonsPanel, TranslateTransform.XProperty, 0, 40, 200, 0,
            (object sender, EventArgs args) => { ButtonsPanel.Visibility = Visibility.Hidden; });

        Classes.MyAnimations.AnimateOpacity(CameraSwitchPanel, CameraSwitchPanel.Opacity, 0, 200, 0,
            (object sender, EventArgs args) => { CameraSwitchPanel.Visibility = Visibility.Hidden; });
    }

    /// <summary>
    /// The sender is a sensor Grid whose parent Grid holds the highlight ellipses; they use white
    /// at alpha 0x50 on hover, 0x80 while pressed in ButtonClick, and back to 0x50 on release.
    /// </summary>
    private void ButtonHover(object sender, MouseEventArgs e)
    {
        foreach (var ellipse in ((Grid)((Grid)sender).Parent).Children.OfType<Ellipse>())
        {
            ellipse.Fill = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF));
            ellipse.Visibility = Visibility.Visible;
        }
    }

    private void ButtonLeave(object sender, MouseEventArgs e)
    {
        foreach (var ellipse in ((Grid)((Grid)sender).Parent).Children.OfType<Ellipse>())
        {
            ellipse.Visibility = Visibility.Hidden;
        }
    }

    /// <summary>
    /// Each press creates a one-shot 300 ms timer that stops itself and clears the suppression.
    /// Sensors map to SideButtons by index in the two parallel arrays, and a sender not in the list
    /// raises no event.
    /// </summary>
    private void ButtonClick(object sender, MouseButtonEventArgs e)
    {
        _videoClickSuppressesed.Set();
        new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Normal, (o, args) =>
        {
            ((DispatcherTimer)o).Stop();
            _videoClickSuppressesed.Reset();
        }, Dispatcher.CurrentDispatcher).Start();
        
        foreach (var ellipse in ((Grid)((Grid)sender).Parent).Children.OfType<Ellipse>())
        {
            ellipse.Fill = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
            ellipse.Visibility = Visibility.Visible;
        }

        if (OnSideButtonClick == null)
            return;

        FrameworkElement[] bttns = {
            (Grid)CameraDeleteSensor, (Grid)RecordSwitchSensor, (Grid)AlertSensor, (Grid)ExportSensor,
            (Grid)AddCamSensor
        };
        SideButtons[] bttnsRef =
        {
            SideButtons.Delete, SideButtons.RecordSwitch, SideButtons.Alert, SideButtons.Export, SideButtons.AddCamera
        };

        for (int i = 0; i < bttns.Length; ++i)
        {
            if (bttns[i].Equals(sender))
                OnSideButtonClick?.Invoke(this, bttnsRef[i]);
        }
    }

    private void ButtonRelease(object sender, MouseButtonEventArgs e)
    {
        foreach (var ellipse in ((Grid)((Grid)sender).Parent).Children.OfType<Ellipse>())
        {
            ellipse.Fill = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF));
        }
    }

    /// <summary>
    /// Checks in this order: suppression after a side button, pressed state, pointer over a visible
    /// button panel, then the add-camera layer once its fade-in is done. Otherwise the click count
    /// goes to the owner, which can then tell a single click from a double click.
    /// </summary>
    private void VideoClick(object sender, MouseButtonEventArgs e)
    {
        if (_videoClickSuppressesed.IsTrue)
            return;
        
        if (e.ButtonState != MouseButtonState.Pressed)
            return;

        if (ButtonsPanel.IsMouseOver && ButtonsPanel.Visibility != Visibility.Hidden)
            return;

        if (_canClickAddCamera && AddCameraLayerGrid.Visibility == Visibility.Visible)
        {
            OnSideButtonClick?.Invoke(this, SideButtons.AddCamera);

            return;
        }

        OnViewportClick?.Invoke(this, e.ClickCount);
    }

    /// <summary>
    /// True only after the add-camera fade-in completes, and false from the start of its fade-out.
    /// </summary>
    private bool _canClickAddCamera;
    
    /// <summary>
    /// Polled every 500 ms: fades the add-camera layer in over an empty, hovered cell and fades it
    /// out once the pointer leaves or the cell is no longer empty.
    /// </summary>
    private void UiScanTimer(object sender, EventArgs eventArgs)
    {
        if (TuneImage.Visibility == Visibility.Visible && AddCameraLayer.Visibility == Visibility.Hidden &&
            HostGrid.IsMouseOver)
        {
            AddCameraLayer.Visibility = Visibility.Visible;

            Classes.MyAnimations.AnimateOpacity(AddCameraLayer, AddCameraLayer.Opacity, 1.0, 200, 0,
                (o, args) => { _canClickAddCamera = true; });
        }

        if (AddCameraLayer.Visibility == Visibility.Visible)
        {
            if (!HostGrid.IsMouseOver || TuneImage.Visibility == Visibility.Hidden)
            {
                _canClickAddCamera = false;
                
                Classes.MyAnimations.AnimateOpacity(AddCameraLayer, AddCameraLayer.Opacity, 0, 200, 0,
                    (o, args) => { AddCameraLayer.Visibility = Visibility.Hidden; });
            }
        }
    }

    public bool Selected
    {
        get => SelectionRect.Visibility == Visibility.Visible;

        set
        {
            SelectionRect.Visibility = value == true ? Visibility.Visible : Visibility.Hidden;
        }
    }

    /// <summary>
    /// true selects the start-recording tooltip and false the stop-recording one.
    /// </summary>
    public void UpdateRecordButton(bool isStartRecording)
    {
        RecordSwitchSensor.ToolTip = isStartRecording ? "Начать запись" : "Остановить запись";
    }
    
    /// <summary>
    /// State of the active slot, or Idle when that slot is null, e.g. after StopPlayback or slot 1
    /// of a non-Usb camera.
    /// </summary>
    public ZalneTo.StreamStates CurrentCameraStreamState
    {
        get
        {
            lock (_apiArray)
            {
                var state = _apiArray[CameraIndex]?.GetStreamState();
                return state ?? StreamStates.Idle;
            }
        }
    }
    
    /// <summary>
    /// Unlike CurrentCameraStreamState it does not handle a null slot, so it must only be read
    /// while the active slot holds a stream object.
    /// </summary>
    public double CurrentTimestamp
    {
        get
        {
            lock (_apiArray)
            {
                return _apiArray[CameraIndex].GetLastTimestamp();
            }
        }
    }

    #region Drag and Drop Events Overriding

    /// <summary>
    /// The dropped string is passed to the owner as the new place id; PlaceId is not set here. Ctrl
    /// selects Copy, otherwise Move, and other data formats are marked handled with no effect set.
    /// </summary>
    protected override void OnDrop(DragEventArgs e)
    {
        base.OnDrop(e);
        if (e.Data.GetDataPresent(DataFormats.StringFormat))
        {
            string dataString = (string)e.Data.GetData(DataFormats.StringFormat);
            OnPlaceIdUpdated?.Invoke(this, dataString);
            Selected = true;

            e.Effects = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey)
                ? DragDropEffects.Copy
                : DragDropEffects.Move;
        }

        e.Handled = true;
    }

    /// <summary>
    /// The effect defaults to Copy, even for data that is not a string.
    /// </summary>
    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);

        e.Effects = DragDropEffects.Copy;
        if (e.Data.GetDataPresent(DataFormats.StringFormat))
        {
            e.Effects = e.KeyStates.HasFlag(DragDropKeyStates.ControlKey)
                ? DragDropEffects.Copy
                : DragDropEffects.Move;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Copy shows a cross cursor, Move a pen and anything else the no-entry cursor.
    /// </summary>
    protected override void OnGiveFeedback(GiveFeedbackEventArgs e)
    {
        base.OnGiveFeedback(e);

        if (e.Effects.HasFlag(DragDropEffects.Copy))
        {
            Mouse.SetCursor(Cursors.Cross);
        }
        else if (e.Effects.HasFlag(DragDropEffects.Move))
        {
            Mouse.SetCursor(Cursors.Pen);
        }
        else
        {
            Mouse.SetCursor(Cursors.No);
        }

        e.Handled = true;
    }

    #endregion

    /// <summary>
    /// Raises CameraSwitch only when the other camera is active, and CameraIndex is not changed
    /// here, so the owner makes the switch.
    /// </summary>
    private void Camera1ButtonClick(object sender, RoutedEventArgs e)
    {
        if(CameraIndex == 1)
            OnSideButtonClick?.Invoke(this, SideButtons.CameraSwitch);
    }

    private void Camera2ButtonClick(object sender, RoutedEventArgs e)
    {
        if (CameraIndex == 0)
            OnSideButtonClick?.Invoke(this, SideButtons.CameraSwitch);
    }

    /// <summary>
    /// Reported as a viewport click with count 2, the same as a double click.
    /// </summary>
    private void QuitFullScreen(object sender, RoutedEventArgs e)
    {
        OnViewportClick?.Invoke(this, 2);
    }
}
