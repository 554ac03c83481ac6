/*
 * One entry of the layout combo, showing text, an optional divider line and edit and remove icons.
 * When IsEditable is true, the icons appear on hover. Clicking an icon marks the mouse event
 * handled and raises EditClicked or RemoveClicked with this item. LayoutListCombo reads
 * IsInnerButtonClicked to undo the selection that such a click would make. Icon opacity is 0.6
 * when idle, 0.8 on hover and 1 while pressed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace melrilor20xx.Controls
{
    public partial class LayoutListItem : UserControl
    {
        public delegate void DlgOnEditClicked(object sender);
        public delegate void DlgOnRemoveClicked(object sender);

        public event DlgOnEditClicked EditClicked;
        public event DlgOnRemoveClicked RemoveClicked;

        public Classes.LayoutDescription LayoutDescription { get; set; }
        public string Text { get => TextControl.Text; set => TextControl.Text = value; }
        public override string ToString()
        {
            // Returns the displayed text, so code that converts the item to a string gets its
            // visible label.
            return Text;
        }

        public bool IsEditable { get; set; } = false;
        bool _isDivider { get; set; } = false;
        public bool IsDivider 
        { 
            get => _isDivider;
            set
            {
                // Setting true fixes Height at 10; setting false only hides the line and leaves
                // Height as it is.
                _isDivider = value;
                if (_isDivider)
                {
                    Height = 10;
                }
                SplitLine.Visibility = _isDivider ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public LayoutListItem()
        {
            InitializeComponent();
        }

        private void RootGrid_OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Only editable items open the 50-wide buttons column; leaving the item always
            // collapses it.
            if (!IsEditable)
                return;

            ButtonsColumn.Width = new GridLength(50);
            ButtonsGrid.Visibility = Visibility.Visible;
        }

        private void RootGrid_OnMouseLeave(object sender, MouseEventArgs e)
        {
            ButtonsGrid.Visibility = Visibility.Hidden;
            ButtonsColumn.Width = new GridLength(0);
        }

        private void UIElement_OnMouseEnter(object sender, MouseEventArgs e)
        {
            var ui = sender as UIElement;
            if (ui!=null)
                ui.Opacity = 0.8;
        }
        
        private void UIElement_OnMouseLeave(object sender, MouseEventArgs e)
        {
            var ui = sender as UIElement;
            if (ui!=null)
                ui.Opacity = 0.6;
        }

        private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var ui = sender as UIElement;
            if (ui!=null)
                ui.Opacity = ui.IsMouseOver ? 0.8 : 0.6;
        }

        /// <summary>
        /// Based on hover, not on a recorded click: it is true whenever the pointer is over either
        /// icon at the moment it is read.
        /// </summary>
        public bool IsInnerButtonClicked => EditIcon.IsMouseOver || RemoveIcon.IsMouseOver;

        private void EditIconClickedPreview(object sender, MouseButtonEventArgs e)
        {
            var ui = sender as UIElement;
            if (ui != null)
                ui.Opacity = 1;
            // Marks the mouse event handled so later handlers on its route skip it, unless they
            // were registered to receive handled events.
            e.Handled = true;

            EditClicked?.Invoke(this);
        }

        private void RemoveIconClickedPreview(object sender, MouseButtonEventArgs e)
        {
            var ui = sender as UIElement;
            if (ui != null)
                ui.Opacity = 1;
            e.Handled = true;

            RemoveClicked?.Invoke(this);
        }
    }
}
