// Stand-in for the MahApps.Metro UI library (not served by NuGet here): only what 007 calls.
// MetroWindow is a plain WPF Window; ProgressRing is a spinning ring shown while IsActive is set.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class ProgressRing : Control
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(ProgressRing),
            new FrameworkPropertyMetadata(false, (d, e) => ((ProgressRing)d).UpdateState()));

        private readonly RotateTransform _rotation = new RotateTransform();

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public ProgressRing()
        {
            IsHitTestVisible = false;
            Width = Height = 48;
            Foreground = Brushes.White;
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = _rotation;
            UpdateState();
        }

        private void UpdateState()
        {
            Visibility = IsActive ? Visibility.Visible : Visibility.Collapsed;
            // One turn per second while active; stopping the animation leaves the ring still.
            _rotation.BeginAnimation(RotateTransform.AngleProperty, IsActive
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
                : null);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Eight dots on a circle, fading from the leading one.
            var radius = Math.Min(ActualWidth, ActualHeight) / 2;
            var dot = radius / 6;
            var centre = new Point(ActualWidth / 2, ActualHeight / 2);
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Math.PI / 4;
                var brush = Foreground.Clone();
                brush.Opacity = (i + 1) / 8.0;
                dc.DrawEllipse(brush, null,
                    new Point(centre.X + (radius - dot) * Math.Cos(angle), centre.Y + (radius - dot) * Math.Sin(angle)), dot, dot);
            }
        }
    }
}
