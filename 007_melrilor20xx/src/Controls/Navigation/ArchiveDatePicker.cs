/*
 * Builds a date-and-time chooser in code: a header with month buttons and a caption, the calendar
 * in the middle, and hour and minute combo boxes below. Calendar and combo changes all go to
 * RaiseSelectionChanged, which reports the combined SelectedDateTime. The SelectedDateTime setter
 * sets _isSettingFromCode while it changes the controls, so their change events are dropped.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace melrilor20xx.Controls.Navigation
{
    /// <summary>
    /// Picks a date and a time of day: an OhDatePicker (days with archive stand out) with month
    /// buttons above it and hour and minute lists below. OnSelectionChanged is raised only for the
    /// user's own choices, not when SelectedDateTime is set from code.
    /// </summary>
    public class ArchiveDatePicker : UserControl
    {
        public delegate void DlgOnSelectionChanged(object sender, DateTime timestamp);

        public event DlgOnSelectionChanged OnSelectionChanged;

        private readonly OhDatePicker _calendar = new OhDatePicker();
        private readonly TextBlock _monthText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        /// <summary>
        /// Items are two-digit strings from 00 to 23 and from 00 to 59, so each selected index
        /// equals the hour or minute itself.
        /// </summary>
        private readonly ComboBox _hours = new ComboBox { ItemsSource = Enumerable.Range(0, 24).Select(h => h.ToString("D2")).ToArray() };
        private readonly ComboBox _minutes = new ComboBox { ItemsSource = Enumerable.Range(0, 60).Select(m => m.ToString("D2")).ToArray() };
        private bool _isSettingFromCode;

        public ArchiveDatePicker()
        {
            var back = new Button { Content = "\u2039", MinWidth = 30 };
            var forward = new Button { Content = "\u203A", MinWidth = 30 };
            back.Click += (sender, args) => ShowMonth(-1);
            forward.Click += (sender, args) => ShowMonth(1);
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            DockPanel.SetDock(back, Dock.Left);
            DockPanel.SetDock(forward, Dock.Right);
            header.Children.Add(back);
            header.Children.Add(forward);
            header.Children.Add(_monthText);

            var time = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) };
            time.Children.Add(_hours);
            time.Children.Add(new TextBlock { Text = ":", Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
            time.Children.Add(_minutes);

            var root = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            DockPanel.SetDock(time, Dock.Bottom);
            root.Children.Add(header);
            root.Children.Add(time);
            // The calendar is added last, so the DockPanel gives it the space left between the
            // header and the time row.
            root.Children.Add(_calendar);
            Content = root;

            _calendar.SelectedDateChanged += (sender, date) => RaiseSelectionChanged();
            _hours.SelectionChanged += (sender, args) => RaiseSelectionChanged();
            _minutes.SelectionChanged += (sender, args) => RaiseSelectionChanged();
            // This goes through the setter, so the initial midnight selection raises no
            // OnSelectionChanged.
            SelectedDateTime = DateTime.Now.Date;
        }

        public DateTime SelectedDateTime
        {
            // An index of -1 (nothing selected) counts as 0. With indices 14 and 5, the result is
            // the chosen day at 14:05.
            get => _calendar.SelectedDate.Date + new TimeSpan(Math.Max(_hours.SelectedIndex, 0), Math.Max(_minutes.SelectedIndex, 0), 0);
            set
            {
                _isSettingFromCode = true;
                // Year and Month are set too, so the calendar shows the month of the selected day.
                _calendar.Year = value.Year;
                _calendar.Month = value.Month;
                _calendar.SelectedDate = value.Date;
                _hours.SelectedIndex = value.Hour;
                _minutes.SelectedIndex = value.Minute;
                UpdateMonthText();
                _isSettingFromCode = false;
            }
        }

        private void ShowMonth(int step)
        {
            // Steps from the first of the shown month, so the year rolls over: January 2024 with
            // -1 gives December 2023. Only the month shown changes, and the selected date stays.
            var month = new DateTime(_calendar.Year, _calendar.Month, 1).AddMonths(step);
            _calendar.Year = month.Year;
            _calendar.Month = month.Month;
            UpdateMonthText();
        }

        private void UpdateMonthText()
        {
            // Uses the current culture, so month names follow the system language.
            _monthText.Text = new DateTime(_calendar.Year, _calendar.Month, 1).ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        }

        private void RaiseSelectionChanged()
        {
            if (!_isSettingFromCode)
                OnSelectionChanged?.Invoke(this, SelectedDateTime);
        }
    }
}
