/*
 * Turns a text block into a hyperlink whose click is built from separate mouse events. A left
 * press marks the link pressed, a release on it raises LinkLabelClicked, and leaving the element
 * clears the mark. UpdateLook restyles the text whenever IsInactive or IsEnabled changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace melrilor20xx.Controls.Common
{
    /// <summary>
    /// Underlined text that raises LinkLabelClicked when clicked. An inactive or disabled link is
    /// drawn grey and does not react.
    /// </summary>
    public class LinkLabel : TextBlock
    {
        public delegate void DlgLinkLabelClicked(object sender);

        public event DlgLinkLabelClicked LinkLabelClicked;

        private bool _isInactive;
        private bool _isPressed;

        public bool IsInactive
        {
            get => _isInactive;
            set
            {
                _isInactive = value;
                UpdateLook();
            }
        }

        /// <summary>
        /// Both IsInactive and IsEnabled must allow the link. IsInactive greys the link without
        /// disabling the element.
        /// </summary>
        private bool IsActive => !_isInactive && IsEnabled;

        public LinkLabel()
        {
            IsEnabledChanged += (sender, args) => UpdateLook();
            UpdateLook();
        }

        private void UpdateLook()
        {
            TextDecorations = IsActive ? System.Windows.TextDecorations.Underline : null;
            Foreground = IsActive ? Brushes.DodgerBlue : Brushes.Gray;
            Cursor = IsActive ? Cursors.Hand : null;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // The press is recorded only while the link is active, so a press on a grey link
            // cannot become a click after it turns active.
            _isPressed = IsActive;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Only a press and release both on the link count as a click.
            if (!_isPressed || !IsActive)
                return;
            _isPressed = false;
            LinkLabelClicked?.Invoke(this);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Dragging off the link cancels the pending click, so a release after coming back onto
            // it raises nothing.
            _isPressed = false;
        }
    }
}
