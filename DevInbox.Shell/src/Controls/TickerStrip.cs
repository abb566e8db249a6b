/*
 * Scrolls a bound item list horizontally in an endless loop, or shows it wrapped and static when
 * UiAnimations.Enabled is false. Two ItemsControl copies bind to the strip's ItemsSource and
 * ItemTemplate and share one TranslateTransform. OnRendering advances an offset each frame, and
 * UpdateRunning starts and stops it on Loaded, Unloaded and visibility changes. UpdateRunning also
 * switches between modes by swapping the first copy's panel, hiding the second copy and
 * invalidating measure, and MeasureOverride and ArrangeOverride then lay the copies out
 * differently for each mode.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using Orientation = System.Windows.Controls.Orientation;

namespace DevInbox.Shell.Controls
{
    /// <summary>
    /// 无缝循环的横向滚动条 —— 给数值页脚用（Bloomberg 式）。
    ///
    /// 做法是**显式画**而不是交给控件套件：一条没有 ScrollViewer 的 ItemsControl，把内容画
    /// **两份**背靠背（第二份紧跟第一份），再用一个 TranslateTransform 匀速位移；位移按第一份的
    /// 宽度取模，于是滚到头的瞬间跳回 0，看不出接缝。
    ///
    /// 布局契约：高度取**第一份的**高度（条带不纵向滚动）；两份都排在水平线上，自始至终
    /// 由 RenderTransform 走位，不触发重新布局。
    /// </summary>
    public sealed partial class TickerStrip : FrameworkElement
    {
        private sealed partial class TickerStripAutomationPeer : FrameworkElementAutomationPeer
        {
            private TickerStrip _owner;

            public TickerStripAutomationPeer(TickerStrip owner) : base(owner) => _owner = owner;

            protected override List<AutomationPeer> GetChildrenCore()
            {
                // 只暴露第一份：第二份是视觉复制，让读屏程序念两遍没有意义。
                var first = UIElementAutomationPeer.CreatePeerForElement(_owner._first);
                return first is null ? null! : [first];
            }

            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.List;

            protected override string GetClassNameCore() => nameof(TickerStrip);
        }

        private readonly ItemsControl _first;
        private readonly ItemsControl _second;

        public TickerStrip()
        {
            // _shift is already set here because field initializers run before the constructor
            // body, so both copies get the same transform instance and move together.
            _first = CreateCopy();
            _second = CreateCopy();
            ClipToBounds = true;
            Loaded += (_, _) => UpdateRunning();
            Unloaded += (_, _) => UpdateRunning();
            IsVisibleChanged += (_, _) => UpdateRunning();
        }

        #region Dependency properties

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(TickerStrip));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(TickerStrip));

        // 每秒多少 DIP。
        public static readonly DependencyProperty SpeedProperty =
            DependencyProperty.Register(nameof(Speed), typeof(double), typeof(TickerStrip),
                new PropertyMetadata(60d));

        private static readonly ItemsPanelTemplate RowPanel = new(new FrameworkElementFactory(typeof(StackPanel)));

        // 关掉动画时用：内容按条带宽度折行，静态展示。
        private static readonly ItemsPanelTemplate WrapPanelTemplate =
            new(new FrameworkElementFactory(typeof(WrapPanel)));

        /// <summary>
        /// Static field initializers have already run here. The row template is made horizontal
        /// before it is sealed, because a sealed template can no longer be changed and can then be
        /// shared by every strip.
        /// </summary>
        static TickerStrip()
        {
            RowPanel.VisualTree.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            RowPanel.Seal();
            WrapPanelTemplate.Seal();
        }

        /// <summary>每秒滚动多少 DIP（默认 60）。</summary>
        public double Speed
        {
            get { return (double)GetValue(SpeedProperty); }
            set { SetValue(SpeedProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        #endregion

        /// <summary>
        /// The count is fixed at two: index 0 is the first copy and any other index is the second.
        /// </summary>
        protected override int VisualChildrenCount => 2;

        protected override IEnumerator LogicalChildren => new[] { _first, _second }.GetEnumerator();

        protected override Visual GetVisualChild(int index) => index == 0 ? _first : _second;

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new TickerStripAutomationPeer(this);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // 两份用同一约束量 —— 两份严格同高
            var width = double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width;
            // In animated mode, each copy is measured with unbounded width so its items stay on
            // one line. The strip still reports the available width (0 when that is infinite) and
            // the first copy's height.
            if (_animated)
            {
                _first.MinWidth = _second.MinWidth = width; // 内容不够宽就撑满整个条带
                _first.Measure(new Size(double.PositiveInfinity, availableSize.Height));
                _second.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            }
            else
            {
                // In static mode, the first copy wraps within the strip width and the collapsed
                // second copy is measured at zero size.
                _first.MinWidth = 0;
                _first.Measure(new Size(width, availableSize.Height));
                _second.Measure(new Size());
            }
            return new Size(width, _first.DesiredSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var height = _first.DesiredSize.Height;
            // 两份水平相接，纵向相对条带居中
            var top = Math.Max(0, (finalSize.Height - height) / 2);
            if (_animated)
            {
                // The second copy starts exactly where the first ends. For example, a first copy
                // 800 wide puts the second at x 800, so when the shift reaches -800 the second
                // copy fills the first's former place.
                var width = _first.DesiredSize.Width;
                _first.Arrange(new Rect(0, top, width, height));
                _second.Arrange(new Rect(width, top, _second.DesiredSize.Width, height));
            }
            else
            {
                _first.Arrange(new Rect(0, top, finalSize.Width, height));
                // 第二份已折叠，排成空矩形
                _second.Arrange(new Rect());
            }
            return finalSize;
        }

        private ItemsControl CreateCopy()
        {
            var copy = new ItemsControl
            {
                ItemsPanel = RowPanel,
                Focusable = false,
                RenderTransform = _shift
            };
            // Uses hinting suited to moving text, since the copies are translated every frame.
            TextOptions.SetTextHintingMode(copy, TextHintingMode.Animated);
            // Both copies bind to this strip's own properties, so changing ItemsSource or
            // ItemTemplate updates both copies together.
            copy.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ItemsSource)) { Source = this });
            copy.SetBinding(ItemsControl.ItemTemplateProperty, new Binding(nameof(ItemTemplate)) { Source = this });
            AddVisualChild(copy);
            AddLogicalChild(copy);
            return copy;
        }

        #region Animation

        private readonly TranslateTransform _shift = new();
        private TimeSpan _lastFrame;
        private bool _running;
        private bool _animated = true; // 静止时的布局形态与动画时不同，见 WrapPanelTemplate
        private double _offset;

        /// <summary>
        /// A mode change resets the offset and transform, so the static layout never keeps a stale
        /// shift. Rendering is attached or detached only when the running state actually flips, so
        /// the handler is never added twice.
        /// </summary>
        private void UpdateRunning()
        {
            var animated = UiAnimations.Enabled;
            if (animated != _animated)
            {
                _animated = animated;
                _first.ItemsPanel = animated ? RowPanel : WrapPanelTemplate;
                _second.Visibility = animated ? Visibility.Visible : Visibility.Collapsed;
                _offset = 0;
                _shift.X = 0;
                InvalidateMeasure();
            }
            var on = animated && IsLoaded && IsVisible;
            if (on == _running) return;
            _running = on;
            // Zeroing the last frame makes the first frame after a restart only anchor the clock.
            _lastFrame = TimeSpan.Zero;
            if (on) CompositionTarget.Rendering += OnRendering; else CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            var now = (e as RenderingEventArgs)?.RenderingTime ?? TimeSpan.Zero;
            var previous = _lastFrame;
            // The time is recorded before any early return, so hovered frames still move the
            // anchor forward and leaving the strip resumes without a catch-up jump.
            _lastFrame = now;
            // 首帧只锚定时间、不走位：上一帧时间`>=`本帧时间的情形（重发、挂钟回退）也一并跳过，
            // 钟停一拍不该把条带白送走一瞬间。
            if (previous == TimeSpan.Zero || now <= previous || IsMouseOver) return;
            var width = _first.ActualWidth;
            // With no measured width there is nothing to loop over, and the modulo below would
            // produce NaN.
            if (width <= 0) return;
            var dt = Math.Min((now - previous).TotalSeconds, 0.1); // 单帧最多走 6px：钟停过也不会一下子跳出去
            // Worked example: with width 500, offset 499.5, Speed 60 and a 1/60 s frame, the
            // result is 500.5 % 500 = 0.5. The strip wraps to the start just as the second copy
            // sits where the first began.
            _offset = (_offset + Speed * dt) % width;
            _shift.X = -_offset;
        }

        #endregion
    }
}
