using System.Windows.Controls;

namespace melrilor20xx.Controls.Common
{
    /// <summary>
    /// A player button whose glyph shows Icon.
    /// </summary>
    public class AppBarButton : Button
    {
        public enum IconType
        {
            Play,
            Pause
        }

        private IconType _icon;

        public IconType Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                Content = value == IconType.Play ? "\u25B6" : "\u23F8";
            }
        }

        public AppBarButton()
        {
            MinWidth = 32;
            Icon = IconType.Play;
        }
    }
}
