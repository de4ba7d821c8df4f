/*
 * Wraps a built-in Godot horizontal or vertical slider, filling this control, and exposes its
 * range and value as editor properties. _Ready reads those properties once, builds the inner
 * slider and mirrors its value changes back into CurValue before raising OnValueChanged.
 */
using Godot;
using System;

/// <summary>
/// 古典风滑块 — 包装 Godot HSlider/VSlider + 亮红捏柄主题。
/// 符合 guidelines.md A1 + component-library.md §1.14。
/// </summary>
public partial class ClassicSlider : Control
{
    /// <summary>
    /// Read only in _Ready to pick the slider type, so changing it later does not rebuild the
    /// slider.
    /// </summary>
    [Export] public Orientation Direction { get; set; } = Orientation.Horizontal;
    [Export] public double MinValue { get; set; } = 0;
    [Export] public double MaxValue { get; set; } = 100;
    [Export] public double CurValue { get; set; } = 50;

    public event Action<double> OnValueChanged;

    public enum Orientation { Horizontal, Vertical }

    /// <summary>
    /// Typed as Range because both HSlider and VSlider derive from it.
    /// </summary>
    private Godot.Range _slider;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;

        // 创建内部 slider（HSlider 或 VSlider）
        _slider = Direction == Orientation.Vertical
            ? new VSlider()
            : new HSlider();
        _slider.MinValue = MinValue;
        _slider.MaxValue = MaxValue;
        // The initial value is set before the ValueChanged handler is attached, so it does not
        // raise OnValueChanged.
        _slider.Value = CurValue;
        _slider.SetAnchorsPreset(LayoutPreset.FullRect);
        // 捏柄亮红（走 grabber_area slot）
        _slider.AddThemeColorOverride("grabber_area", ClassicColorRules.ACCENT_BD);
        // Godot 默认轨道背景走 custom_colors / styleboxes；这里最小实现仅让滑块本身可用
        AddChild(_slider);
        _slider.ValueChanged += v =>
        {
            // CurValue is updated before listeners run, so they read the new value from either
            // source.
            CurValue = v;
            OnValueChanged?.Invoke(v);
        };
        GameLog.D($"[ClassicSlider] _Ready · dir={Direction} · range=[{MinValue},{MaxValue}]");
    }
}
