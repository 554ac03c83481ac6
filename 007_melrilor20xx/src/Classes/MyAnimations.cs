using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace melrilor20xx.Classes
{
    /// <summary>
    /// Short helpers for the animations the controls run: opacity, render translation and render
    /// scale. Durations and delays are in milliseconds; done is called when the animation ends.
    /// </summary>
    public static class MyAnimations
    {
        private static DoubleAnimation Make(double from, double to, double durationMs, TimeSpan beginTime, EventHandler done)
        {
            var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(Math.Max(durationMs, 0)))
            {
                BeginTime = beginTime
            };
            if (done != null)
                animation.Completed += done;
            return animation;
        }

        /// <summary>
        /// The element's own render transform of type T, or a new one put in its place.
        /// </summary>
        private static T GetRenderTransform<T>(UIElement element) where T : Transform, new()
        {
            if (element.RenderTransform is T transform && !transform.IsFrozen)
                return transform;
            var created = new T();
            element.RenderTransform = created;
            return created;
        }

        public static void AnimateOpacity(UIElement element, double from, double to, double durationMs, double delayMs = 0, EventHandler done = null)
        {
            element.BeginAnimation(UIElement.OpacityProperty, Make(from, to, durationMs, TimeSpan.FromMilliseconds(delayMs), done));
        }

        /// <param name="property">TranslateTransform.XProperty or TranslateTransform.YProperty.</param>
        public static void AnimateRenderTranslation(UIElement element, DependencyProperty property, double from, double to, double durationMs, double delayMs = 0, EventHandler done = null)
        {
            GetRenderTransform<TranslateTransform>(element)
                .BeginAnimation(property, Make(from, to, durationMs, TimeSpan.FromMilliseconds(delayMs), done));
        }

        /// <summary>
        /// Scales the element on both axes from one factor to another around (centerX, centerY),
        /// which is taken relative to RenderTransformOrigin.
        /// </summary>
        public static void AnimateRenderScale(UIElement element, double from, double to, double centerX, double centerY, double durationMs,
            IEasingFunction easing, EventHandler done, bool autoReverse, TimeSpan beginTime)
        {
            var scale = GetRenderTransform<ScaleTransform>(element);
            scale.CenterX = centerX;
            scale.CenterY = centerY;
            var animation = Make(from, to, durationMs, beginTime, done);
            animation.EasingFunction = easing;
            animation.AutoReverse = autoReverse;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
        }
    }
}
