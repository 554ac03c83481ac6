/*
 * Month calendar of 7 columns by 6 rows that lets the user pick only days for which the archive
 * crawler reports recordings. On load, InitDatesGrid builds a text cell and a mouse-sensitive
 * overlay for each slot in DatesGrid. AnimateAppearing numbers and fades in the background
 * rectangles of BacksGrid, and UpdateCalendar fills in day numbers, colours and the selected-day
 * highlight. Text cells, overlays and rectangles are matched through a shared slot index y*7+x
 * stored in their Tag. Changing Month or Year redraws, optionally with a slide, and a click on an
 * available day updates SelectedDate and raises SelectedDateChanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DordaVio.ArchiveCrawler;
using melrilor20xx.Classes;
using LoggerLib;

namespace melrilor20xx.Controls.Navigation
{
  /// <summary>
  ///   Логика взаимодействия для OhDatePicker.xaml
  /// </summary>
  public partial class OhDatePicker : UserControl
  {
    public delegate void DlgOnSelectedDateChanged(object sender, DateTime newDate);

    public event DlgOnSelectedDateChanged SelectedDateChanged;

    /// <summary>
    /// Day of the shown month in each slot, indexed [column, row]; 0 marks a slot of the previous
    /// or next month, which the mouse handlers treat as not selectable.
    /// </summary>
    private readonly int[,] _daysMap = new int[7, 6];
    /// <summary>
    /// Day-number TextBlocks created by InitDatesGrid; entries stay null until the control has
    /// loaded, and UpdateCalendar skips null slots.
    /// </summary>
    private readonly TextBlock[,] _datesNet = new TextBlock[7, 6];
    private int _month;
    private int _year;

    public bool DisableFlyIn { get; set; }

    private DateTime _selectedDate;

    public DateTime SelectedDate
    {
      get { return _selectedDate; }
      set
      {
        _selectedDate = value;
        // Every assignment redraws, including the one in the constructor, which runs before the
        // cells exist and so only fills _daysMap.
        UpdateCalendar();
      }
    }

    public int Month
    {
      get { return _month; }
      set
      {
        if (_month == value) { return; }
        // A later month slides the old page out to the left; no range check is made here, so a
        // month outside 1..12 makes UpdateCalendar's DateTime constructor throw, which it catches
        // and logs.
        var flyToLeft = value > _month; // лететь направо - влево
        _month = value;
        UpdateCalendarWithFlyout(flyToLeft);
      }
    }

    public int Year
    {
      get { return _year; }
      set
      {
        if (_year == value) { return; }
        var flyToLeft = value > _year; // лететь направо - влево
        _year = value;
        UpdateCalendarWithFlyout(flyToLeft);
      }
    }

    public OhDatePicker()
    {
      InitializeComponent();
      // With the slide disabled here, Month and Year changes redraw at once.
      DisableFlyIn   = true;
      _year          = DateTime.Now.Year;
      _month         = DateTime.Now.Month;
      SelectedDate   = DateTime.Now.Date;
    }

    /// <summary>
    /// дата-элемент в гриде имеет задний фон, соотнести объект переднего плана с его задним фоном
    /// </summary>
    /// <param name="frontItem"></param>
    /// <returns></returns>
    private Rectangle GetBackForItem(FrameworkElement frontItem)
    {
      // The Tag is the slot index, and the rectangle at that position in BacksGrid must carry the
      // same index, which AnimateAppearing assigns; this throws if called before that or if the
      // BacksGrid order differs.
      var indx = (int)frontItem.Tag;
      var retVal = (Rectangle)BacksGrid.Children[indx];
      if ((int)retVal.Tag != indx) { throw new Exception("Invalid tag item in OhDatePicker"); }
      return retVal;
    }

    /// <summary>
    /// обработка наведения на элемент даты - заливка фона
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ChildMouseEnter(object sender, MouseEventArgs e)
    {
      var grid = (Grid)sender;
      var indx = (int)grid.Tag;
      // The index decodes as column = index % 7 and row = index / 7, e.g. 17 gives column 3, row
      // 2.
      var x = indx % _daysMap.GetLength(0);
      var y = (int)(indx / _daysMap.GetLength(0));
      // Only days of the shown month that have archive data get the hover shade.
      if (_daysMap[x, y] != 0 && ArchiveCrawler.Instance().IsArchivePresentAtDate(new DateTime(_year, _month, _daysMap[x, y])))
        grid.Background = new SolidColorBrush(Color.FromArgb(150, 225, 225, 225));
    }

    /// <summary>
    /// обработка покидания элемента даты - восстановление фона
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="mouseEventArgs"></param>
    private void ChildOnMouseLeave(object sender, MouseEventArgs mouseEventArgs)
    {
      var grid = (Grid)sender;
      var indx = (int)grid.Tag;
      var x = indx % _daysMap.GetLength(0);
      var y = (int)(indx / _daysMap.GetLength(0));
      if (_daysMap[x, y] != 0)
        grid.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
    }

    private void ChildOnMouseDown(object sender, MouseButtonEventArgs e)
    {
      var grid = (Grid)sender;
      var indx = (int)grid.Tag;
      var x = indx % _daysMap.GetLength(0);
      var y = (int)(indx / _daysMap.GetLength(0));
      if (_daysMap[x, y] != 0 && ArchiveCrawler.Instance().IsArchivePresentAtDate(new DateTime(_year, _month, _daysMap[x, y])))
      {
        var back = GetBackForItem(grid);
        // Brief press effect: the overlay and its background rectangle shrink to 0.9 and spring
        // back.
        MyAnimations.AnimateRenderScale(grid, 1, 0.9, 0, 0, 100, null, null, true, TimeSpan.FromMilliseconds(0));
        MyAnimations.AnimateRenderScale(back, 1, 0.9, 0, 0, 100, null, null, true, TimeSpan.FromMilliseconds(0));
        // The setter already redraws; the event is raised before the second UpdateCalendar call.
        SelectedDate = new DateTime(_year, _month, _daysMap[x, y]);
        SelectedDateChanged?.Invoke(this, SelectedDate);
        UpdateCalendar();
      }
    }

    private void OhDatePickerLoaded(object sender, RoutedEventArgs e)
    {
      // Order matters: the cells and the BacksGrid tags must exist before UpdateCalendar calls
      // GetBackForItem.
      InitDatesGrid();
      AnimateAppearing();
      UpdateCalendar();
    }

    private void AnimateAppearing()
    {
      var delay = TimeSpan.FromMilliseconds(0);
      var step = TimeSpan.FromMilliseconds(20);
      var indx = 0;
      foreach (FrameworkElement child in BacksGrid.Children)
      {
        // The position in BacksGrid becomes the Tag that GetBackForItem checks against.
        child.Tag = indx; indx++;
        child.RenderTransformOrigin = new Point(.5, .5);
        child.Opacity = 0;
        MyAnimations.AnimateOpacity (child, 0, 1, 500, delay.TotalMilliseconds);
        MyAnimations.AnimateRenderScale(child, .1, 1, 0, 0, 300, null, null, false, delay);
        // Each next rectangle starts 20 ms later, so the n-th begins its 500 ms fade and 300 ms
        // growth from 0.1 scale n*20 ms after the first.
        delay += step;
      }
    }

    private void InitDatesGrid()
    {
      // интернационализация
      var dateInfo = DateTimeFormatInfo.CurrentInfo;
      // Clearing first keeps a repeated Loaded event from stacking a second set of cells.
      DatesGrid.Children.Clear();
      for (var y = 0; y < _datesNet.GetLength(1); y++)
        for (var x = 0; x < _datesNet.GetLength(0); x++)
        {
          // !!! дата-грид не найдено как делать в WPF элемент растягиваемым сразу в обе оси
          // поэтому внутри обернул в грид
          // плюс для каждого элемента нужно еще грид-задник
          // плюс днь недели требует особой обработки, ибо это заголовок
          var grid = new Grid {Margin = new Thickness(5)};
          Grid.SetRow(grid, y);
          Grid.SetColumn(grid, x);
          var txt = new TextBlock
          {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            FontSize = 15,
            FontWeight = FontWeights.Normal,
            Tag = y * _datesNet.GetLength(0) + x
          };
          // DownOnly lets the 15-pt number shrink in small cells but never grow past its size.
          var vb = new Viewbox
          {
            StretchDirection = StretchDirection.DownOnly,
            Stretch = Stretch.Uniform,
            Child = txt,
            Margin = new Thickness(2, 6, 2, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom
          };
          grid.Children.Add(vb);
          _datesNet[x, y] = txt;
          if (y == 0 && dateInfo != null)
          {
            // Column 0 is the culture's first day of week; e.g. with Monday (1) first, column 5
            // gives 6 (Saturday) and column 6 gives 0 (Sunday), the two drawn in red.
            var dayOfWeek = ((int)dateInfo.FirstDayOfWeek + x) % 7;
            var txtDayOfWeek = new TextBlock
            {
              HorizontalAlignment = HorizontalAlignment.Right,
              VerticalAlignment = VerticalAlignment.Top,
              Text = dateInfo.GetShortestDayName((DayOfWeek)dayOfWeek),
              Margin = new Thickness(0, 0, 3, 0),
              Foreground = new SolidColorBrush(dayOfWeek == 6 || dayOfWeek == 0 ? Color.FromRgb(238, 17, 17) : Color.FromRgb(209, 209, 209))
            };
            var vb2 = new Viewbox
            {
              StretchDirection = StretchDirection.DownOnly,
              Stretch = Stretch.Uniform,
              Child = txtDayOfWeek,
              HorizontalAlignment = HorizontalAlignment.Right
            };
            var gridDayOfWeek = new Grid
            {
              Height = double.NaN,
              Width = double.NaN
            };
            // The weekday label takes the top 30 % of the cell, leaving the lower part to the day
            // number.
            gridDayOfWeek.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30, GridUnitType.Star) });
            gridDayOfWeek.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70, GridUnitType.Star) });
            Grid.SetRow(vb2, 0);
            gridDayOfWeek.Children.Add(vb2);
            grid.Children.Add(gridDayOfWeek);
          }
          // The overlay is added after the text cell, so it lies above it and takes the mouse; the
          // hover shade is applied to the overlay.
          DatesGrid.Children.Add(grid);
          // задний фон datesGrid
          var grid2 = new Grid
          {
            Margin = new Thickness(5),
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            Tag = y * _datesNet.GetLength(0) + x,
            RenderTransformOrigin = new Point(.5, .5)
          };
          Grid.SetRow(grid2, y);
          Grid.SetColumn(grid2, x);
          grid2.MouseEnter += ChildMouseEnter;
          grid2.MouseLeave += ChildOnMouseLeave;
          grid2.MouseDown += ChildOnMouseDown;
          DatesGrid.Children.Add(grid2);
        }
    }

    private void UpdateCalendar()
    {
      try
      {
        var monthStart = new DateTime(_year, _month, 1);
        if (DateTimeFormatInfo.CurrentInfo != null)
        {
          // Count of leading days from the previous month; e.g. a month starting on Sunday (0)
          // with Monday (1) as first weekday gives -1, wrapped to 6, so the grid starts six days
          // earlier.
          var dayOffset = (int)monthStart.DayOfWeek - (int)DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek;
          if (dayOffset < 0) { dayOffset += 7; } // при такой ситуации вычисление карты дней рушится
          var date = monthStart - TimeSpan.FromDays(dayOffset);
          var xd = 0;
          var yd = 0;
          // Walks 42 consecutive days from that start; the column is recomputed from each date's
          // weekday and so matches the running counter xd.
          for (var i = 0; i < _datesNet.GetLength(0) * _datesNet.GetLength(1); i++)
          {
            var xdd = (int)date.DayOfWeek - (int)DateTimeFormatInfo.CurrentInfo.FirstDayOfWeek;
            if (xdd < 0) { xdd += 7; }
            var strDateToShow = date.Day.ToString(CultureInfo.InvariantCulture);
            if (date.Month == monthStart.Month)
              _daysMap[xdd, yd] = date.Day;
            else
              _daysMap[xdd, yd] = 0;
            if (_datesNet[xdd, yd] != null)
            {
              _datesNet[xdd, yd].Text = strDateToShow;
              // есть ли архив на этот день
              // этот блок отвечает за то чтобы подкрасить те дни для которых нет архивов
              var textColor = new SolidColorBrush(Color.FromRgb(255, 255, 255));
              // Days of the shown month without archive data are drawn in tomato and the others
              // white; days of adjacent months are grey whatever their archive state.
              if ((!ArchiveCrawler.Instance().IsArchivePresentAtDate(date)))
                textColor = Brushes.Tomato;
              _datesNet[xdd, yd].Foreground = (date.Month == monthStart.Month)
                  ? textColor
                  : new SolidColorBrush(Color.FromRgb(120, 120, 120));
              // закраска фронта
              if (date.Year == SelectedDate.Year && date.Month == SelectedDate.Month && date.Day == SelectedDate.Day)
                GetBackForItem(_datesNet[xdd, yd]).Fill = new SolidColorBrush(Color.FromRgb(240, 181, 0));
              else
                GetBackForItem(_datesNet[xdd, yd]).Fill = new SolidColorBrush(Color.FromRgb(64, 64, 64));
            }
            // продолжение
            if (++xd >= 7)
            {
              xd = 0;
              yd++;
              if (yd > _datesNet.GetLength(1)) { break; }
            }
            date += TimeSpan.FromDays(1);
          }
        }
      }
      catch (Exception e)
      {
        // Any failure, such as an invalid month or a mismatched BacksGrid tag, is only logged,
        // which can leave the calendar partly updated.
        LoggerCorewrap._LogDebug("{0} {1}", e.Message, e.StackTrace);
      }
    }

    private void UpdateCalendarWithFlyout(bool flyToLeft)
    {
      if (DisableFlyIn)
      {
        UpdateCalendar();
        return;
      }
      if (flyToLeft)
        MyAnimations.AnimateRenderTranslation(DatesGrid, TranslateTransform.XProperty, 0, -ActualWidth * 1.5, 250, 0, new EventHandler((sender, args) =>
        {
          UpdateCalendar();
          MyAnimations.AnimateRenderTranslation(DatesGrid, TranslateTransform.XProperty, ActualWidth * 1.5, 0, 250, 0, null);
        }));
      else
        MyAnimations.AnimateRenderTranslation(DatesGrid, TranslateTransform.XProperty, 0, ActualWidth * 1.5, 250, 0, new EventHandler((sender, args) =>
        {
          UpdateCalendar();
          MyAnimations.AnimateRenderTranslation(DatesGrid, TranslateTransform.XProperty, -ActualWidth * 1.5, 0, 250, 0, null);
        }));
    }
  }
}
