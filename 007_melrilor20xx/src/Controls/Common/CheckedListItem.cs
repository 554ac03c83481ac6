using System.ComponentModel;

namespace melrilor20xx.Controls.Common
{
    /// <summary>
    /// One row of a CheckListBox: the shown item, a tag for the caller and its check state.
    /// </summary>
    public class CheckedListItem<T> : INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public T Item { get; set; }

        public object Tag { get; set; }

        public bool IsEnabled { get; set; } = true;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
