/*
 * Horizontal timeline that maps the span from Begin to End linearly onto a track inset 20 px on
 * each side. It draws how far data has been loaded, a 10-second tick scale with minute labels, and
 * a draggable cursor. A press on the cursor starts a drag with mouse capture, and OnCursorChanged
 * is raised on release. A press elsewhere jumps the cursor there and raises the event at once.
 * CursorTimestamp writes are ignored during a drag, and MoveCursor and OnRender clamp the cursor
 * to Begin, End and Loaded.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace melrilor20xx.Controls.Navigation
{
  public partial class VideoSlider : UserControl
  {
    public delegate void DlgOnCursorChanged(object sender, DateTime ts);
    public event DlgOnCursorChanged OnCursorChanged;
      
    private const int CursorWidth = 5;
    private const int TopOffset = 20;
    private const int LeftOffset = 20;
    private const int FrameHeight = 10;
    private const int TickStep = 10;
    private const int TimeStep = 6;
    /// <summary>
    /// Default span of five minutes, with the cursor at its start and nothing loaded beyond it.
    /// </summary>
    private DateTime _timestampBegin = new DateTime(2012, 1, 1, 0, 0, 0);
    private DateTime _timestampEnd = new DateTime(2012, 1, 1, 0, 5, 0);
    private DateTime _timestampLoaded = new DateTime(2012, 1, 1, 0, 0, 0);
    private DateTime _timestampCursor = new DateTime(2012, 1, 1, 0, 0, 0);
    private readonly Brush _textBrush = new SolidColorBrush(Colors.Silver);
    private readonly Brush _frameBack = new SolidColorBrush(Colors.Gray);
    private readonly Brush _frameLoaded = new SolidColorBrush(Color.FromArgb(255, 195, 50, 50));
    private readonly Brush _cursorBack = new SolidColorBrush(Color.FromArgb(255, 252, 218, 80));
    private readonly Brush _cursorBackHover = new SolidColorBrush(Color.FromArgb(255, 252, 248, 80));
    private readonly Pen _cursorUp = new Pen(new SolidColorBrush(Color.FromArgb(255, 225, 188, 50)), 1);
    private readonly Pen _frameLoadedUp = new Pen(new SolidColorBrush(Color.FromArgb(255, 155, 50, 50)), 1);
    private readonly Pen _frameLoadedDown = new Pen(new SolidColorBrush(Color.FromArgb(255, 225, 50, 50)), 1);
    private readonly Pen _framePen = new Pen(new SolidColorBrush(Colors.Silver), 1);
    /// <summary>
    /// Hover state of the cursor and its value at the previous mouse move, used to redraw only when
    /// it changes.
    /// </summary>
    private bool _cursorHover;
    private bool _cursorPrevHover;
    /// <summary>
    /// Drag anchor: the mouse position and cursor time at the moment of the catch.
    /// </summary>
    private Point _catchPoint = new Point(0.0, 0.0);
    private DateTime _cursorRef;

    public VideoSlider()
    {
      InitializeComponent();
      CursorCatched = false;
    }
    //--------------------------
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
      base.OnMouseDown(e);
      var point = e.GetPosition(this);
      // A press on the cursor starts a drag; any other press moves the cursor directly.
      if (_cursorHover)
        CatchCursor(point.X, point.Y);
      else
        MoveCursor(point.X);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
      base.OnMouseUp(e);
      // Only a finished drag raises the event here; a jump by MoveCursor has already raised it and
      // reset CursorCatched.
      if (CursorCatched)
        OnCursorChanged?.Invoke(this, _timestampCursor);
      CursorCatched = false;
      ReleaseMouseCapture();
    }
    //----------------------------
    private void MoveCursor(double x)
    {
      if (double.IsNaN(x)) { return; }
      CursorCatched = true;
      var durationSeconds = _timestampEnd.Subtract(_timestampBegin).TotalSeconds;
      // E.g. a width of 440 gives a 400-px track; with a 300-s span, a click at x = 220 yields
      // (220-20)*300/400 = 150 s after Begin.
      var offsetSecs = (x - LeftOffset) * durationSeconds / (ActualWidth - LeftOffset - LeftOffset);
      _timestampCursor = _timestampBegin.AddSeconds(offsetSecs);
      // Clamped to Loaded first and then to Begin, so if Loaded lies before Begin the cursor ends
      // at Begin.
      if (_timestampCursor > _timestampLoaded) { _timestampCursor = _timestampLoaded; }
      if (_timestampCursor < _timestampBegin)  { _timestampCursor = _timestampBegin; }
      // CursorCatched is still true while handlers run, so a handler writing CursorTimestamp is
      // ignored.
      OnCursorChanged?.Invoke(this, _timestampCursor);
      InvalidateVisual();
      CursorCatched = false; 
    }

    private void CatchCursor(double x, double y)
    {
      CursorCatched = true;
      // Captured, so the button's release reaches OnMouseUp even outside the control.
      CaptureMouse();
      // запоминаем точку в кординатах HUD где поймали курсор
      _catchPoint.X = x;
      _catchPoint.Y = y;
      //запоминаем так же и время, на котором данная точка расположена
      _cursorRef = _timestampCursor;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);
      // x, y - координаты мыши
      var point = e.GetPosition(this);
      var x = point.X; var y = point.Y;
      // превращаем таймпемт в кординаты HUD
      var timeToFloat = _timestampCursor.Subtract(_timestampBegin).TotalSeconds;   // время курсора в секундах
      var frameDuration = _timestampEnd.Subtract(_timestampBegin).TotalSeconds;    // продолжительность кадра в секундах
      if (timeToFloat > frameDuration) { timeToFloat = frameDuration; }
      // Cursor x truncated to whole pixels, used only for the hit test.
      var xd = LeftOffset + (int)(timeToFloat * (ActualWidth - LeftOffset - LeftOffset) / frameDuration);
      // проверяем попадание указателя в точку курсора
      if (y >= TopOffset - CursorWidth && y <= TopOffset + CursorWidth + 1 && x >= xd - CursorWidth && x <= xd + CursorWidth)
        _cursorHover = true;
      else
        _cursorHover = false;
      // перерисовка только если изменилось состояние курсора
      if (_cursorHover != _cursorPrevHover)
        InvalidateVisual();
      _cursorPrevHover = _cursorHover;
      // передвижение курсора, просто запоминаем позицию, и вычисляем изменение во временной шкале
      if (CursorCatched)
      {
        // The offset is measured from the catch point, e.g. a 40-px move on a 400-px, 300-s track
        // adds 30 s; limits are applied at the next render.
        var dtMove = (x - _catchPoint.X) * frameDuration / (ActualWidth - LeftOffset - LeftOffset);
        _timestampCursor = _cursorRef.AddSeconds(dtMove);
        InvalidateVisual();
      }
    }

    public bool CursorCatched { get; private set; }

    public DateTime Begin
    {
      get { return _timestampBegin; }
      set {
        if (_timestampBegin == value) { return; }
        _timestampBegin = value;
        // Dispatcher.Invoke runs the redraw request on the control's UI thread, so these setters
        // can be called from other threads.
        Dispatcher.Invoke(InvalidateVisual);
      }
    }

    public DateTime End
    {
      get { return _timestampEnd; }
      set {
        if (_timestampEnd == value) { return; }
        _timestampEnd = value;
        Dispatcher.Invoke(InvalidateVisual);
      }
    }

    public DateTime Loaded
    {
      get { return _timestampLoaded; }
      set {
        if (_timestampLoaded == value) { return; }
        _timestampLoaded = value;
        Dispatcher.Invoke(InvalidateVisual);
      }
    }

    public DateTime CursorTimestamp
    {
      get { return _timestampCursor; }
      set
      {
        // Outside updates are dropped while the user drags, so they cannot move the cursor under
        // the mouse.
        if (_timestampCursor == value || CursorCatched) { return; }
        _timestampCursor = value;
        Dispatcher.Invoke(InvalidateVisual);
      }
    }

    /// <summary>
    /// Clamps End and the cursor before drawing, and the corrected values stay in the fields.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
      // логическая проверка
      if (_timestampEnd < _timestampBegin) { _timestampEnd = _timestampBegin; }
      // если курсор дальше последней загруженной даты
      if (_timestampCursor > _timestampLoaded) { _timestampCursor = _timestampLoaded; }
      // если курсор раньше начала отрезка
      if (_timestampCursor < _timestampBegin) { _timestampCursor = _timestampBegin; }
      // если дата курсора вылазит своими границами за рамки отрезка
      if (_timestampCursor > _timestampEnd) { _timestampCursor = _timestampEnd; }
      // разметка всего окна
      var mRect = new Rect(LeftOffset, TopOffset, ActualWidth - LeftOffset - LeftOffset, FrameHeight);
      drawingContext.DrawRectangle(_frameBack, _framePen, mRect);
      // invalid region
      if (_timestampBegin == _timestampEnd)
        return;
      // Begin equal to End has already returned, so the divisions below never divide by zero.
      var durationSeconds = _timestampEnd.Subtract(_timestampBegin).TotalSeconds; // продолжительность отрезка в секундах
      // выделенное время
      if (_timestampLoaded > _timestampBegin)
      {
        // The loaded bar is inset 1 px left and right and 2 px top and bottom inside the frame;
        // its width is the loaded share of the span, capped at the whole span and truncated to
        // whole pixels.
        var loadedRect = new Rect(LeftOffset + 1, TopOffset + 2, ActualWidth - LeftOffset - LeftOffset - 2, FrameHeight - 4);
        var loadedSeconds = _timestampLoaded.Subtract(_timestampBegin).TotalSeconds;
        if (loadedSeconds > durationSeconds) { loadedSeconds = durationSeconds; }
        var loadedD = (loadedSeconds * loadedRect.Width) / durationSeconds;
        loadedRect.Width = (int)loadedD;
        drawingContext.DrawRectangle(_frameLoaded, null, loadedRect);
        drawingContext.DrawLine(_frameLoadedUp, new Point(loadedRect.Left, loadedRect.Top), new Point(loadedRect.Right - 1, loadedRect.Top));
        drawingContext.DrawLine(_frameLoadedDown, new Point(loadedRect.Left, loadedRect.Bottom), new Point(loadedRect.Right - 1, loadedRect.Bottom));
      }
      // шкала - подготовка
      var timeStepCount = durationSeconds / 10;
      var stepPerTime = mRect.Width / timeStepCount;
      // Seconds to the next multiple of ten after Begin, or 10 when already aligned; the start
      // offset makes the loop's first step land on that time. E.g. Begin at 00:00:07 on a 400-px,
      // 300-s track: correction 3, step 13.33 px, first tick 4 px right of the track start at
      // 00:00:10.
      var timeCorrection = 10 - (_timestampBegin.Second % 10);
      var shift = stepPerTime - (timeCorrection * mRect.Width / durationSeconds);
      var leftOffset = mRect.Left - shift;
      // Rebuilt from its parts to drop milliseconds.
      var timeCoordinates = new DateTime(_timestampBegin.Year, _timestampBegin.Month, _timestampBegin.Day, _timestampBegin.Hour, _timestampBegin.Minute, _timestampBegin.Second);
      timeCoordinates = timeCoordinates.AddSeconds(timeCorrection);
      var stepInterval = new TimeSpan(0, 0, 0, 10);
      // шкала (more than 1000 ticks are not drawn, but the cursor below still is)
      if (timeStepCount > 1000)
        timeStepCount = 0;
      for (var i = 0; i < timeStepCount; i++)
      {
        leftOffset += stepPerTime;
        drawingContext.DrawLine(_framePen, new Point(leftOffset, mRect.Top - 1), new Point(leftOffset, mRect.Bottom + 1));
        // Only ticks on a whole minute get a label; ToShortTimeString uses the current culture's
        // format, centred under the tick.
        var timMod = (int)new TimeSpan(timeCoordinates.Hour, timeCoordinates.Minute, timeCoordinates.Second).TotalSeconds % 60;
        if (timMod == 0)
        {
          var stxt = timeCoordinates.ToShortTimeString();
          var tf = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
          var fnt = new FormattedText(stxt, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 9, _textBrush)
          {
            TextAlignment = TextAlignment.Center
          };
          drawingContext.DrawText(fnt, new Point(leftOffset, mRect.Bottom - 1));
        }
        timeCoordinates = timeCoordinates.Add(stepInterval);
      }
      // курсор
      var cursorToFloat = _timestampCursor.Subtract(_timestampBegin).TotalSeconds;   // длительность курсора в секундах
      if (cursorToFloat > durationSeconds) { cursorToFloat = durationSeconds; }
      // Unlike the hit test in OnMouseMove, this x is not truncated.
      var xd = LeftOffset + cursorToFloat * mRect.Width / durationSeconds;
      var streamGeometry = new StreamGeometry();
      using (var geometryContext = streamGeometry.Open())
      {
        // Downward-pointing pentagon: a 10-px-wide box from 5 px above the track to its top edge,
        // with a tip 6 px into the track at the cursor time.
        geometryContext.BeginFigure(new Point(xd - CursorWidth, mRect.Top), true, true);
        geometryContext.LineTo(new Point(xd, mRect.Top + 6), false, false);
        geometryContext.LineTo(new Point(xd + CursorWidth, mRect.Top), false, false);
        geometryContext.LineTo(new Point(xd + CursorWidth, mRect.Top - CursorWidth), false, false);
        geometryContext.LineTo(new Point(xd - CursorWidth, mRect.Top - CursorWidth), false, false);
        geometryContext.LineTo(new Point(xd - CursorWidth, mRect.Top), false, false);
      }
      drawingContext.DrawGeometry(_cursorHover ? _cursorBackHover : _cursorBack, _cursorUp, streamGeometry);
    }
  }
}
