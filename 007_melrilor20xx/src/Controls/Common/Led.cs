/*
 * Draws a round status light whose fill is Color. The Color setter stores the brush and
 * invalidates the visual, so OnRender repaints with the new fill.
 */
using System.Windows;
using System.Windows.Media;

namespace melrilor20xx.Controls.Common
{
    /// <summary>
    /// A round status light filled with Color.
    /// </summary>
    public class Led : FrameworkElement
    {
        private Brush _color = Brushes.Gray;

        public Brush Color
        {
            get => _color;
            set
            {
                _color = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The radius is half the shorter side, less half of the 1-pixel outline so the stroke
            // stays inside. For example, a 20 by 10 element gets radius 4.5 centred at (10, 5).
            var radius = System.Math.Min(ActualWidth, ActualHeight) / 2;
            drawingContext.DrawEllipse(_color, new Pen(Brushes.Black, 1), new Point(ActualWidth / 2, ActualHeight / 2), radius - 0.5, radius - 0.5);
        }
    }
}
