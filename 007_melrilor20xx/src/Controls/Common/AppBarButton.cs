/*
 * A Button whose Content is a Unicode media glyph chosen in the Icon setter. The constructor
 * assigns Play, so a new button shows a glyph straight away.
 */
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
            Pause,
            Rewind,
            Forward
        }

        private IconType _icon;

        public IconType Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                // Forward and any value outside the first three fall through to the last arm.
                Content = value switch
                {
                    IconType.Play => "\u25B6",
                    IconType.Pause => "\u23F8",
                    IconType.Rewind => "\u23EA",
                    _ => "\u23E9"
                };
            }
        }

        public AppBarButton()
        {
            MinWidth = 32;
            Icon = IconType.Play;
        }
    }
}
