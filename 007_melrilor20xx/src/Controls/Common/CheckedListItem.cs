using melrilor20xx.Prism;

namespace melrilor20xx.Controls.Common
{
    /// <summary>
    /// One row of a CheckListBox: the shown item, a tag for the caller and its check state.
    /// </summary>
    public class CheckedListItem<T> : BindableBase
    {
        private bool _isChecked;

        public T Item { get; set; }

        public object Tag { get; set; }

        public bool IsEnabled { get; set; } = true;

        public bool IsChecked
        {
            get => _isChecked;
            set => SetProperty(ref _isChecked, value);
        }
    }
}
