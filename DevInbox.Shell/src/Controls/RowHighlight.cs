/*
 * Drives an element's Opacity from the row view model in its DataContext, through two attached
 * properties. Setting Overlay or Arrival to true attaches one Subscription per element, stored in
 * a private attached property. The Subscription follows DataContext, Loaded and Unloaded, listens
 * to the row's PropertyChanged and writes Opacity through Set, either at once or as a fade.
 * Overlay mode tracks IsNew in both directions, while Arrival mode only fades in when JustArrived
 * becomes true.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Animation;
using DevInbox.Shell.ViewModels;

namespace DevInbox.Shell.Controls;

/// <summary>
/// 把行的「新」状态映射到元素的不透明度：Overlay 跟随 <c>IsNew</c>，Arrival 在 <c>JustArrived</c> 时淡入。
/// </summary>
public static class RowHighlight
{
    public static readonly DependencyProperty OverlayProperty = DependencyProperty.RegisterAttached(
        "Overlay", typeof(bool), typeof(RowHighlight), new PropertyMetadata(false, OnAttach));

    public static bool GetOverlay(DependencyObject d)
    {
        return (bool)d.GetValue(OverlayProperty);
    }

    public static void SetOverlay(DependencyObject d, bool value)
    {
        d.SetValue(OverlayProperty, value);
    }

    /// <summary>
    /// 只做到达**瞬间**的淡入。
    /// </summary>
    public static readonly DependencyProperty ArrivalProperty = DependencyProperty.RegisterAttached(
        "Arrival", typeof(bool), typeof(RowHighlight), new PropertyMetadata(false, OnAttach));

    public static bool GetArrival(DependencyObject d)
    {
        return (bool)d.GetValue(ArrivalProperty);
    }

    public static void SetArrival(DependencyObject d, bool value)
    {
        d.SetValue(ArrivalProperty, value);
    }

    private static readonly DependencyProperty SubscriptionProperty = DependencyProperty.RegisterAttached(
        "Subscription", typeof(Subscription), typeof(RowHighlight));

    /// <summary>
    /// Both properties share this callback. It does nothing when the value becomes false, when the
    /// target isn't a FrameworkElement, or when a Subscription already exists, so setting both
    /// properties or toggling one never creates a second subscription.
    /// </summary>
    private static void OnAttach(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is false ||
            element.GetValue(SubscriptionProperty) != null)
            return;

        var subscription = new Subscription(element);
        element.SetValue(SubscriptionProperty, subscription);
    }

    private sealed class Subscription
    {
        private readonly FrameworkElement _element;
        private ItemRowViewModel? _row;

        public Subscription(FrameworkElement element)
        {
            _element = element;
            element.DataContextChanged += (_, _) => Bind(element.DataContext as ItemRowViewModel);
            element.Unloaded += (_, _) => Bind(null);
            element.Loaded += (_, _) => Bind(element.DataContext as ItemRowViewModel);
            Bind(element.DataContext as ItemRowViewModel);
        }

        /// <summary>
        /// This is read on each use rather than cached, so when both attached properties are true
        /// the Overlay behaviour wins.
        /// </summary>
        private bool IsOverlay => GetOverlay(_element);

        private void Bind(ItemRowViewModel? row)
        {
            // If Loaded or DataContextChanged delivers the same row again, this returns early, so
            // PropertyChanged is never subscribed twice.
            if (ReferenceEquals(row, _row)) return;
            if (_row != null) _row.PropertyChanged -= OnRowChanged;
            _row = row;
            if (row == null) return;
            row.PropertyChanged += OnRowChanged;

            if (IsOverlay)
                Set(row.IsNew ? 1.0 : 0.0);
            else
            {
                Set(row.JustArrived ? 0.0 : 1.0);
                // 挂上时它已经是本批里新到的一条 —— 当场淡入，别让它凭空出现。
                if (row.JustArrived) Set(1.0, animateMs: 300, from: 0.0);
            }
        }

        private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_row == null) return;
            // Overlay fades in over 300 ms when IsNew turns true and fades out over 600 ms when it
            // turns false. Arrival ignores JustArrived turning false, so Opacity stays at 1.
            if (IsOverlay && e.PropertyName == nameof(ItemRowViewModel.IsNew))
                Set(_row.IsNew ? 1.0 : 0.0, animateMs: _row.IsNew ? 300 : 600);
            else if (!IsOverlay && e.PropertyName == nameof(ItemRowViewModel.JustArrived) && _row.JustArrived)
                Set(1.0, animateMs: 300, from: 0.0);
        }

        private void Set(double opacity, int animateMs = 0, double? from = null)
        {
            // With animations off or no duration, any running Opacity animation is removed first,
            // since it would otherwise keep overriding the local value set next.
            if (animateMs <= 0 || !UiAnimations.Enabled)
            {
                _element.BeginAnimation(UIElement.OpacityProperty, null);
                _element.Opacity = opacity;
                return;
            }

            // From falls back to the current effective Opacity, which is read here before the line
            // below overwrites it, so an interrupted fade continues from where it visibly was.
            var animation = new DoubleAnimation(opacity, TimeSpan.FromMilliseconds(animateMs))
            {
                From = from ?? _element.Opacity,
                FillBehavior = FillBehavior.Stop
            };
            // 动画收尾时把 Opacity 设成动画值（保持视觉不变），动画值后面会维持 FillBehavior.Stop 消失。
            animation.Completed += (_, _) => _element.Opacity = opacity;
            _element.Opacity = opacity;
            _element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
    }
}
