/*
 * Busy indicator: a pickaxe glyph, scaled to fit the control, that swings only while the control
 * is visible and the static AnimationsEnabled flag is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace JaldaVo.Controls;

/// <summary>忙碌指示：可见时摆动的 ⛏（界面动画关闭时静止）。</summary>
public class PickaxeLoader : UserControl
{
    /// <summary>全局开关，随「界面动画」设置变化。</summary>
    public static bool AnimationsEnabled { get; set; } = true;

    private readonly RotateTransform _rotate = new();

    public PickaxeLoader()
    {
        Content = new Viewbox
        {
            Child = new TextBlock { Text = "⛏", RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _rotate }
        };
        // The flag is read only when visibility changes; each swing goes from -22 to 26 degrees in
        // 320 ms and back, and passing null stops it so the angle returns to 0.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && AnimationsEnabled)
                _rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(-22, 26, TimeSpan.FromMilliseconds(320))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                });
            else
                _rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        };
    }
}
