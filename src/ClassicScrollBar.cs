/*
 * Wraps a Godot ScrollBar, vertical or horizontal according to Dir, and re-raises its ValueChanged
 * as OnValueChanged. _Ready creates the inner bar from the exported range and page, so
 * ApplySourceThumb and Value only work after _Ready has run; before that _bar is null. Exported
 * properties changed after _Ready do not reach the inner bar.
 */
using Godot;

/// <summary>素材是 F5 探针: scrollBar_4.ui (104x16 绿色纵向条)</summary>
public partial class ClassicScrollBar : Control
{
    [Export] public Direction Dir { get; set; } = Direction.Vertical;
    [Export] public double MinValue { get; set; } = 0;
    [Export] public double MaxValue { get; set; } = 100;
    [Export] public double Page { get; set; } = 10;

    public enum Direction { Vertical, Horizontal }

    public event System.Action<double> OnValueChanged;

    private ScrollBar _bar;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;

        // Dir is read only here, so changing it later does not swap the bar type.
        _bar = Dir == Direction.Vertical
            ? new VScrollBar()
            : new HScrollBar();
        _bar.MinValue = MinValue;
        _bar.MaxValue = MaxValue;
        _bar.Page = Page;
        _bar.SetAnchorsPreset(LayoutPreset.FullRect);

        // 默认: 灰轨 + 绿柄
        _bar.AddThemeColorOverride("grabber_color", ClassicColorRules.ACCENT_BD);
        AddChild(_bar);

        // The null-conditional call lets value changes happen with no subscribers.
        _bar.ValueChanged += v => OnValueChanged?.Invoke(v);
        GameLog.D($"[ClassicScrollBar] _Ready · dir={Dir}");
    }

    /// <summary>
    /// 把滚动条换成"MD1 源素材皮肤"——用 UI 数据包里 scrollBar_3/4 PNG 切片包绿色绒球。
    /// 轨道（scroll / scroll_focus StyleBox）设为透明 —— begin/end 按钮本身已有背景。
    /// margins 设 8px 只含绒球中心，避免拉伸时连带按钮背景一起拉成超大绿圆。
    /// </summary>
    public void ApplySourceThumb(Texture2D texture, Vector4I margins)
    {
        // The Vector4I is unpacked as X left, Y right, Z top, W bottom.
        var sb = new StyleBoxTexture
        {
            Texture = texture,
            TextureMarginLeft = margins.X,
            TextureMarginRight = margins.Y,
            TextureMarginTop = margins.Z,
            TextureMarginBottom = margins.W,
        };
        // 轨道: 透明 StyleBox（源素材下 begin/end 按钮本身已带背景）
        foreach (var state in new[] { "scroll", "scroll_focus" })
            _bar.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        // 滚动条把 grabber/grabber_highlight/grabber_pressed 都当成"绒球"来渲染。
        // 默认状态走 "grabber"（高亮/按下的可选），保险起见全部都包一层绒球。
        foreach (var state in new[] { "grabber", "grabber_highlight", "grabber_pressed" })
            _bar.AddThemeStyleboxOverride(state, sb);
        // 三态箭头按钮都换成透明纹理，消除 Godot 默认的菱形三角指示
        foreach (var icon in new[] {
            "increment", "increment_highlight", "increment_pressed",
            "decrement", "decrement_highlight", "decrement_pressed"
        })
        {
            _bar.AddThemeIconOverride(icon, new ImageTexture());
        }
        // 禁止获得焦点/键盘侧交互
        _bar.FocusMode = FocusModeEnum.None;
    }

    /// <summary>
    /// Proxies the inner bar's value. Setting a different value fires ValueChanged, which also
    /// raises OnValueChanged.
    /// </summary>
    public double Value { get => _bar.Value; set => _bar.Value = value; }
}
