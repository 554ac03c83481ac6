using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace melrilor20xx.Controls.Common
{
    /// <summary>
    /// A list of CheckedListItem rows, each shown as a check box bound to IsChecked and IsEnabled.
    /// </summary>
    public class CheckListBox : UserControl
    {
        public ListBox CheckList { get; } = new ListBox();

        public CheckListBox()
        {
            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            checkBox.SetBinding(IsEnabledProperty, new Binding("IsEnabled"));
            checkBox.SetBinding(ContentControl.ContentProperty, new Binding("Item"));
            CheckList.ItemTemplate = new DataTemplate { VisualTree = checkBox };
            Content = CheckList;
        }
    }
}
