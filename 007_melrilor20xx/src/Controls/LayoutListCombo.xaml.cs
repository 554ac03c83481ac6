/*
 * Wraps a ComboBox and re-raises its own SelectionChanged only for real picks. An empty selection
 * snaps back to the first item. A pick of a divider item, or a click on an item's inner edit or
 * remove icon, is undone. The _handleSelection flag stops the SelectionChanged raised by that undo
 * from being handled as a new pick.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace melrilor20xx.Controls
{
    /// <summary>
    /// Interaction logic for LayoutListCombo.xaml
    /// </summary>
    public partial class LayoutListCombo : UserControl
    {
        /// <summary>
        /// Cleared just before an undo assignment so that the nested SelectionChanged skips
        /// handling; it is set back to true at the end of every call.
        /// </summary>
        bool _handleSelection = true;

        public LayoutListCombo()
        {
            InitializeComponent();
            ComboBoxInstance.SelectionChanged += ComboBoxInstance_SelectionChanged;
        }

        private void ComboBoxInstance_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_handleSelection)
            {
                if (e.AddedItems.Count == 0)
                {
                    // Assigning index 0 raises another SelectionChanged, which is handled as a
                    // normal pick of the first item.
                    ComboBoxInstance.SelectedIndex = 0;
                    return;
                }

                LayoutListItem li = e.AddedItems[0] as LayoutListItem;

                foreach (LayoutListItem item in Items.OfType<LayoutListItem>())
                {
                    // The divider test does not depend on the loop variable, so a divider pick is
                    // undone on the first iteration; otherwise any item whose icon is under the
                    // pointer causes the undo.
                    if (item.IsInnerButtonClicked || li.IsDivider)
                    {
                        var snd = (ComboBox)sender;
                        _handleSelection = false;
                        // RemovedItems[0] is the previous selection, so putting it back undoes the
                        // pick. When there was no previous selection, the pick is cleared.
                        snd.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
                        return;
                    }
                }
                
                this.SelectionChanged?.Invoke(sender, e);
            }
            // Reached both after a normal pick and inside the nested call caused by an undo, which
            // restores the flag.
            _handleSelection = true;
        }

        public ItemCollection Items => ComboBoxInstance.Items;

        public int SelectedIndex { get => ComboBoxInstance.SelectedIndex; set => ComboBoxInstance.SelectedIndex = value; }

        public new event SelectionChangedEventHandler SelectionChanged;
    }
}
